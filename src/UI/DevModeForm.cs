/*
 * A diagnostic window that lists the ready drives and the known firmwares and gives each Formatter
 * step its own button. Every button runs its step on the UI thread and appends "name: result" to
 * the log box. Steps other than Analyse act on Formatter.Current, the formatter made by the last
 * Analyse, so Analyse must come first. Errors are caught per button and logged as "failed:
 * message" instead of ending the window.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace CardSetup.UI
{
    /// <summary>
    /// Runs each Formatter step by hand on the chosen drive and shows what it did.
    /// </summary>
    public class DevModeForm : Form
    {
        private readonly ComboBox drives = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        private readonly ComboBox firmwares = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 400 };
        private readonly TextBox results = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 660, Height = 260 };
        /// <summary>
        /// This window keeps its own firmware manager and ExifTool future, separate from
        /// ApplicationController's.
        /// </summary>
        private readonly IFirmwareManager firmwareManager = ApplicationController.CreateFirmwareManager();
        private readonly Future<IExifTool> exifTool = new Future<IExifTool>(() => new ExifTool());

        public DevModeForm()
        {
            Text = "CardSetup - dev mode";
            ClientSize = new Size(700, 480);

            // Both lists are filled once, when the window is built.
            drives.Items.AddRange(ApplicationController.ReadyDrives().Cast<object>().ToArray());
            firmwares.Items.AddRange(firmwareManager.Firmwares.Cast<object>().ToArray());

            var steps = new FlowLayoutPanel { Width = 660, Height = 100 };
            steps.Controls.AddRange(new Control[]
                {
                    Step("Analyse", () => ApplicationController.Describe(
                        ApplicationController.AnalyseDrive((IDriveInfo)drives.SelectedItem, exifTool, firmwareManager))),
                    Step("Override camera", () =>
                        {
                            // With no camera chosen the cast gives null, and reading Model throws;
                            // the Step wrapper logs that as a failure.
                            var firmware = (Firmware)firmwares.SelectedItem;
                            Formatter.Current.OverrideCameraModel(firmware.Model, firmware.Revision);
                            return ApplicationController.Describe(Formatter.Current);
                        }),
                    Step("Format", () => Formatter.Current.FormatDrive()),
                    Step("Common files", () => Formatter.Current.UploadCommon()),
                    Step("Bundle", () => Formatter.Current.UploadBundle()),
                    Step("Registry file", () => Formatter.Current.UploadRegistryFile()),
                    Step("Boot mark", () => Formatter.Current.SetPSmodBootable()),
                    Step("Dumper", () => Formatter.Current.UploadDumper()),
                    Step("Script mark", () => Formatter.Current.SetScriptMarkInBootSector()),
                    Step("Create success file", () => Formatter.Current.CreateSuccessFile()),
                    Step("Delete success file", () => Formatter.Current.DeleteSuccessFile()),
                    Step("Check success file", () => "Success file exists: " + Formatter.Current.IsSuccessFileExists())
                });

            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
            // Row comes from MasterForm, so both windows lay out label-and-list rows the same way.
            layout.Controls.Add(MasterForm.Row(new Label { Text = "Card:", AutoSize = true }, drives));
            layout.Controls.Add(MasterForm.Row(new Label { Text = "Camera:", AutoSize = true }, firmwares));
            layout.Controls.Add(steps);
            layout.Controls.Add(results);
            Controls.Add(layout);
        }

        private Button Step(string name, Action step)
        {
            // A void step reports "done" once it returns. A lambda that returns a string, such as
            // Analyse, binds to the Func overload instead, and its string is logged.
            return Step(name, () =>
                {
                    step();
                    return "done";
                });
        }

        private Button Step(string name, Func<string> step)
        {
            var button = new Button { Text = name, AutoSize = true };
            // The step runs synchronously, so a long one such as Format leaves the window
            // unresponsive until it ends.
            button.Click += (sender, e) =>
                {
                    string result;
                    try
                    {
                        result = step();
                    }
                    catch (Exception ex)
                    {
                        // Any exception type is caught, so one failing step never stops the others
                        // from being tried.
                        result = "failed: " + ex.Message;
                    }
                    // For example "Format: done" or "Bundle: failed: <message>", one line per
                    // click.
                    results.AppendText(string.Format("{0}: {1}{2}", name, result, Environment.NewLine));
                };
            return button;
        }
    }
}
