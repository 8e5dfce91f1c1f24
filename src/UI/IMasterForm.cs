/*
 * The wizard's view as ApplicationController uses it: four button events, the current drive and
 * camera selections, and display calls. Invoke runs a delegate on the UI thread for work that ends
 * on a worker thread.
 */
using System;
using System.Collections.Generic;

namespace CardSetup.UI
{
    /// <summary>
    /// The wizard's view, driven by ApplicationController.
    /// </summary>
    public interface IMasterForm
    {
        event EventHandler AnalyseClicked;
        event EventHandler ChooseCameraClicked;
        event EventHandler InstallClicked;
        event EventHandler DumpClicked;

        IDriveInfo SelectedDrive { get; }
        Firmware SelectedFirmware { get; }

        void ShowDrives(IEnumerable<IDriveInfo> drives);
        void ShowFirmwares(IEnumerable<Firmware> firmwares);
        /// <summary>
        /// canDump decides whether the Dump button is enabled.
        /// </summary>
        void ShowAnalysis(string text, bool canDump);
        void ShowProgress(int percent);
        void SetBusy(bool busy);
        void ShowMessage(string text);
        void ShowError(string text);
        bool Confirm(string text);
        /// <summary>
        /// A Form gets this member from Control.Invoke, so MasterForm implements it without a
        /// method of its own.
        /// </summary>
        object Invoke(Delegate method);
    }
}
