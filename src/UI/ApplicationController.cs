/*
 * Connects the wizard window to the card work. The constructor subscribes to the view's four
 * button events and lists the drives, and Analyse builds a Formatter and shows its description.
 * Choose camera, Install and Dump then act on the static Formatter.Current left by the last
 * analysis. Install checks size, writability and firmware, then runs a fixed step sequence in the
 * background; Dump writes the dumper and the script mark the same way. Background work finishes
 * off the UI thread, so it reports back through the view's Invoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Ionic.Zip;
using NLog;

namespace CardSetup.UI
{
    /// <summary>
    /// Drives the wizard: analyses the chosen card, lets a camera be chosen, installs PSmod or
    /// the firmware dumper.
    /// </summary>
    public class ApplicationController
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IMasterForm form;
        private readonly IFirmwareManager firmwareManager;
        /// <summary>
        /// The ExifTool is created on a background thread from the start; the first Value read
        /// waits for it.
        /// </summary>
        private readonly Future<IExifTool> exifTool;

        private ApplicationController(IMasterForm form, IEnumerable<IDriveInfo> drives)
        {
            this.form = form;
            firmwareManager = CreateFirmwareManager();
            exifTool = new Future<IExifTool>(() => new ExifTool());

            // The handlers are attached before anything is shown, and MasterForm raises its events
            // without a null check.
            form.AnalyseClicked += (sender, e) => Analyse();
            form.ChooseCameraClicked += (sender, e) => ChooseCamera();
            form.InstallClicked += (sender, e) => Install();
            form.DumpClicked += (sender, e) => Dump();

            form.ShowDrives(drives);
        }

        public static ApplicationController Initialize(IMasterForm form)
        {
            return Initialize(form, ReadyDrives());
        }

        public static ApplicationController Initialize(IMasterForm form, IEnumerable<IDriveInfo> drives)
        {
            Guard.ArgumentNotNull(form, "form");

            return new ApplicationController(form, drives);
        }

        public static IFirmwareManager CreateFirmwareManager()
        {
            return new FirmwareManager(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmwares"));
        }

        public static IEnumerable<IDriveInfo> ReadyDrives()
        {
            // Only drives that are ready at this moment are listed; ToList takes a snapshot, so
            // cards inserted later don't appear.
            return DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => (IDriveInfo)new DriveInfoWrapper(d)).ToList();
        }

        public static Formatter AnalyseDrive(IDriveInfo drive, Future<IExifTool> exifTool, IFirmwareManager firmwareManager)
        {
            // Formatter.Current is replaced before the analysis runs, and DevModeForm and this
            // controller's Choose camera, Install and Dump all use this shared instance.
            Formatter.Current = new Formatter(drive, exifTool, firmwareManager);
            Formatter.Current.AnalizeCard();
            return Formatter.Current;
        }

        public static string Describe(Formatter formatter)
        {
            var text = new StringBuilder();
            text.AppendLine("Drive: " + formatter.DriveInfo.Name);
            // A detected or hand-chosen camera prints model and revision; otherwise the line says
            // whether any photo was found to detect from.
            if (formatter.IsCameraDetected || formatter.IsCameraOverridden)
                text.AppendFormat("Camera: {0}, {1}{2}", formatter.CameraModel, formatter.FirmwareRevision,
                                  formatter.IsCameraOverridden ? " (chosen by hand)" : "").AppendLine();
            else
                text.AppendLine(formatter.IsJpegFound ? "Camera: not detected, choose the camera" : "Camera: no photo found, choose the camera");
            text.AppendLine(formatter.IsFirmwareSupported
                                ? "Firmware supported, bundle " + formatter.BundleName
                                : "Firmware not supported: the firmware dumper can be written");
            text.AppendLine("Size: " + formatter.DriveSizeCheckResult);
            // An empty cluster size means format picks its own, so it is shown as "default".
            text.AppendFormat("File system: {0}, cluster size: {1}", formatter.FormatFileSystem,
                              formatter.FormatClusterSize == "" ? "default" : formatter.FormatClusterSize).AppendLine();
            text.AppendLine("New volume: " + (formatter.CreateVolume ? formatter.VolumeSize + " MB" : "none"));
            text.AppendLine("PSmod bootable: " + YesNo(formatter.IsPSmodBootable));
            text.AppendLine("Extra files: " + YesNo(formatter.DriveHasExtraFiles));
            text.AppendLine("Writable: " + YesNo(formatter.IsCardWriteable));
            // This check reads the card at the time Describe runs, not during the analysis.
            text.AppendLine("Setup finished before: " + YesNo(formatter.IsSuccessFileExists()));
            var warning = formatter.GetWarning();
            if (!string.IsNullOrEmpty(warning))
                text.AppendLine("Warning: " + warning);
            return text.ToString();
        }

        private static string YesNo(bool value)
        {
            return value ? "yes" : "no";
        }

        private void Analyse()
        {
            var drive = form.SelectedDrive;
            if (drive == null)
            {
                form.ShowError("Choose the card first.");
                return;
            }

            // Any exception from the analysis is shown as an error instead of reaching the
            // window's message loop.
            try
            {
                var formatter = AnalyseDrive(drive, exifTool, firmwareManager);
                // The camera list is refilled on every analysis.
                form.ShowFirmwares(formatter.Firmwares);
                ShowAnalysis(formatter);
            }
            catch (Exception ex)
            {
                form.ShowError(ex.Message);
            }
        }

        private void ShowAnalysis(Formatter formatter)
        {
            // The Dump button is offered only when the firmware is not supported.
            form.ShowAnalysis(Describe(formatter), !formatter.IsFirmwareSupported);
        }

        private void ChooseCamera()
        {
            var firmware = form.SelectedFirmware;
            // Nothing happens when no analysis has run yet or no camera is chosen in the list.
            if (Formatter.Current == null || firmware == null)
                return;

            try
            {
                Formatter.Current.OverrideCameraModel(firmware.Model, firmware.Revision);
                ShowAnalysis(Formatter.Current);
            }
            catch (ApplicationException ex)
            {
                // Only ApplicationException is shown here; other exceptions are not caught.
                form.ShowError(ex.Message);
            }
        }

        private void Install()
        {
            var formatter = Formatter.Current;
            // The checks run in this order and stop at the first failure. With MasterForm, the
            // Install button is enabled only after an analysis has been shown, so
            // Formatter.Current is set by then.
            if (formatter.DriveSizeCheckResult == SizeCheckResult.NotEnoughSize)
            {
                form.ShowError("The card is too small for PSmod.");
                return;
            }
            if (!formatter.IsCardWriteable)
            {
                form.ShowError("The card is not writable.");
                return;
            }
            if (!formatter.IsFirmwareSupported)
            {
                form.ShowError("The camera firmware is not supported.");
                return;
            }
            if (formatter.DriveHasExtraFiles && !form.Confirm("The card holds photos or movies that formatting will erase. Go on?"))
                return;

            EventHandler<ExtractProgressEventArgs> progress = (sender, e) =>
                {
                    // The percentage uses integer arithmetic: 3 of 8 entries gives 300 / 8 = 37.
                    // The EntriesTotal check prevents division by zero. Extraction runs on a
                    // worker thread, so the update goes through Invoke.
                    if (e.EventType == ZipProgressEventType.Extracting_AfterExtractEntry && e.EntriesTotal > 0)
                        form.Invoke(new Action(() => form.ShowProgress(e.EntriesExtracted * 100 / e.EntriesTotal)));
                };
            formatter.ExtractProgress += progress;
            RunInBackground(() =>
                                {
                                    try
                                    {
                                        Install(formatter);
                                    }
                                    finally
                                    {
                                        // The handler is removed even when the install fails, so
                                        // repeated installs don't stack progress handlers on the
                                        // same formatter.
                                        formatter.ExtractProgress -= progress;
                                    }
                                },
                            "PSmod is installed on the card.");
        }

        private void Dump()
        {
            // Dump runs no size, writability or confirmation checks. The script mark is written
            // only after the dumper upload has finished without an exception.
            var formatter = Formatter.Current;
            RunInBackground(() =>
                                {
                                    formatter.UploadDumper();
                                    formatter.SetScriptMarkInBootSector();
                                },
                            "The firmware dumper is written to the card. Start the camera with it to dump its firmware.");
        }

        public static void Install(Formatter formatter)
        {
            // The success file is deleted first and created last, so a run that stops partway
            // leaves no success file on the card. The format, uploads and boot mark follow in this
            // order.
            formatter.DeleteSuccessFile();
            formatter.FormatDrive();
            formatter.UploadCommon();
            formatter.UploadBundle();
            formatter.UploadRegistryFile();
            formatter.SetPSmodBootable();
            formatter.CreateSuccessFile();
        }

        private void RunInBackground(Action work, string doneMessage)
        {
            // SetBusy disables the whole layout, so no second action can start until the
            // continuation clears it.
            form.SetBusy(true);
            // The continuation isn't bound to the UI thread, so all view calls go through Invoke.
            Task.Factory.StartNew(work).ContinueWith(task => form.Invoke(new Action(() =>
                {
                    form.SetBusy(false);
                    if (task.Exception != null)
                    {
                        // GetBaseException unwraps the task's AggregateException to the innermost
                        // error, whose message is shown.
                        var error = task.Exception.GetBaseException();
                        logger.Error(error.ToString());
                        form.ShowError(error.Message);
                        return;
                    }
                    // Success sets the bar to 100 whether or not any progress events came in.
                    form.ShowProgress(100);
                    form.ShowMessage(doneMessage);
                })));
        }
    }
}
