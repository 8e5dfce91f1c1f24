/*
 * The Windows Forms window behind IMasterForm. It stacks its controls in a top-down flow panel,
 * turns button clicks into the interface's events and exposes the two combo selections. Choose
 * camera, Install and Dump start disabled until ShowAnalysis enables them. All work happens in
 * ApplicationController.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CardSetup.UI
{
    /// <summary>
    /// The setup wizard's window; ApplicationController does the work.
    /// </summary>
    public class MasterForm : Form, IMasterForm
    {
        private readonly ComboBox drives = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        private readonly Button analyse = new Button { Text = "Analyse", AutoSize = true };
        private readonly TextBox results = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 560, Height = 220 };
        private readonly ComboBox firmwares = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 400 };
        private readonly Button chooseCamera = new Button { Text = "Choose camera", AutoSize = true, Enabled = false };
        private readonly Button install = new Button { Text = "Install", AutoSize = true, Enabled = false };
        private readonly Button dump = new Button { Text = "Dump firmware", AutoSize = true, Enabled = false };
        private readonly ProgressBar progress = new ProgressBar { Width = 560 };
        /// <summary>
        /// SetBusy disables this panel, and with it every control inside.
        /// </summary>
        private readonly FlowLayoutPanel layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };

        public event EventHandler AnalyseClicked;
        public event EventHandler ChooseCameraClicked;
        public event EventHandler InstallClicked;
        public event EventHandler DumpClicked;

        public MasterForm()
        {
            Text = "CardSetup";
            ClientSize = new Size(600, 420);

            layout.Controls.Add(new Label { Text = "Card:", AutoSize = true });
            layout.Controls.Add(Row(drives, analyse));
            layout.Controls.Add(results);
            layout.Controls.Add(new Label { Text = "Camera, when the photo doesn't name it:", AutoSize = true });
            layout.Controls.Add(Row(firmwares, chooseCamera));
            layout.Controls.Add(Row(install, dump));
            layout.Controls.Add(progress);
            Controls.Add(layout);

            // The events are raised without a null check, so a handler must be attached before the
            // first click; ApplicationController's constructor attaches all four.
            analyse.Click += (sender, e) => AnalyseClicked(this, e);
            chooseCamera.Click += (sender, e) => ChooseCameraClicked(this, e);
            install.Click += (sender, e) => InstallClicked(this, e);
            dump.Click += (sender, e) => DumpClicked(this, e);
        }

        /// <summary>
        /// This is a horizontal, auto-sized flow panel; DevModeForm uses it too.
        /// </summary>
        internal static Control Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true };
            row.Controls.AddRange(controls);
            return row;
        }

        public IDriveInfo SelectedDrive
        {
            // Returns null when nothing is selected.
            get { return (IDriveInfo)drives.SelectedItem; }
        }

        public Firmware SelectedFirmware
        {
            get { return (Firmware)firmwares.SelectedItem; }
        }

        public void ShowDrives(IEnumerable<IDriveInfo> driveList)
        {
            // Drives are appended without clearing, so this is meant to be called once.
            drives.Items.AddRange(driveList.Cast<object>().ToArray());
        }

        public void ShowFirmwares(IEnumerable<Firmware> firmwareList)
        {
            // Clearing first lets each analysis replace the camera list.
            firmwares.Items.Clear();
            firmwares.Items.AddRange(firmwareList.Cast<object>().ToArray());
        }

        public void ShowAnalysis(string text, bool canDump)
        {
            results.Text = text;
            // A new analysis resets the bar. Install is enabled even when it will fail, because
            // the controller re-checks before installing.
            progress.Value = 0;
            chooseCamera.Enabled = true;
            install.Enabled = true;
            dump.Enabled = canDump;
        }

        public void ShowProgress(int percent)
        {
            // ProgressBar accepts only values within its range, 0 to 100 by default, and throws
            // otherwise; the controller passes percentages in that range.
            progress.Value = percent;
        }

        public void SetBusy(bool busy)
        {
            layout.Enabled = !busy;
            // UseWaitCursor shows the busy cursor over the whole form while work runs.
            UseWaitCursor = busy;
        }

        public void ShowMessage(string text)
        {
            // The caption is the form's own title.
            MessageBox.Show(this, text, Text);
        }

        public void ShowError(string text)
        {
            // The caption comes from the project's resources.
            MessageBox.Show(this, text, Properties.Resources.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public bool Confirm(string text)
        {
            // Only the Yes button counts as consent; closing the box returns false.
            return MessageBox.Show(this, text, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }
    }
}
