/*
 * Drives the UI logic through an IMasterForm that records everything shown and invokes the
 * controller's handlers directly. The wizard test walks through analysis, a refused camera choice,
 * a refused install on a read-only card, and then a real install. The dev-mode test opens the real
 * form, clicks two of its buttons and reads their results from its text box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CardSetup.UI;
using Xunit;

namespace CardSetup.Tests
{
    public sealed class UiTests : IDisposable
    {
        private readonly FakeDrive drive = new FakeDrive();

        public void Dispose()
        {
            // Program.NoFormat is static, so it is reset here so it does not leak into later
            // tests.
            Program.NoFormat = false;
            drive.Dispose();
        }

        [Fact]
        public void WizardAnalysesRefusesAndInstalls()
        {
            Program.NoFormat = true;
            drive.AddPhoto("supported.jpg");
            var form = new FakeMasterForm { SelectedDrive = drive };
            // Initialize subscribes the controller to the form's events and shows the drive list,
            // which is expected to hold just this drive.
            ApplicationController.Initialize(form, new[] { drive });
            Assert.Same(drive, form.Drives.Single());

            // Handlers are invoked directly with the form as sender, in place of real clicks.
            form.AnalyseClicked(form, EventArgs.Empty);
            Assert.Same(drive, Formatter.Current.DriveInfo);
            Assert.Contains("Camera: Canon PowerShot A720 IS, Firmware Version 1.00", form.Analysis);
            Assert.Contains("Firmware supported, bundle A720_100", form.Analysis);

            form.SelectedFirmware = form.Firmwares.First();
            // The choice is refused because the photo let the camera be detected.
            form.ChooseCameraClicked(form, EventArgs.Empty);
            Assert.Equal("The camera model can't be chosen when the camera is detected", form.Error);

            drive.IsWritable = false;
            // A read-only card is expected to be refused with an error.
            form.InstallClicked(form, EventArgs.Empty);
            Assert.Equal("The card is not writable.", form.Error);

            drive.IsWritable = true;
            // ShowError already set Done for the refusals above, so Done must be reset before
            // waiting for this install's outcome.
            form.Done.Reset();
            form.InstallClicked(form, EventArgs.Empty);
            // Waits up to 10 seconds for ShowMessage or ShowError to set Done. If neither does,
            // the test fails instead of hanging.
            Assert.True(form.Done.Wait(10000));
            Assert.Equal("PSmod is installed on the card.", form.Message);
            Assert.Equal(100, form.Progress);
            Assert.True(File.Exists(drive.GetPathOnDrive("PSm", "config.dat")));
        }

        [Fact]
        public void DevModeButtonRunsItsStep()
        {
            drive.AddPhoto("unsupported.jpg");
            drive.Analyse();
            using (var form = new DevModeForm())
            {
                // PerformClick raises Click only on a button that can be selected, which requires
                // the form to be visible, hence Show.
                form.Show();
                var buttons = Descendants(form).OfType<Button>().ToList();
                // The form is expected to hold exactly 12 buttons in all, nested ones included.
                Assert.Equal(12, buttons.Count);

                buttons.Single(b => b.Text == "Script mark").PerformClick();
                buttons.Single(b => b.Text == "Registry file").PerformClick();

                Assert.Equal("SCRIPT", drive.MarkAt(0x1F0, 6));
                var results = Descendants(form).OfType<TextBox>().Single().Text;
                Assert.Contains("Script mark: done", results);
                // The registry file step is expected to fail, and its error text follows "failed:
                // ".
                Assert.Contains("Registry file: failed: ", results);
            }
        }

        private static IEnumerable<Control> Descendants(Control control)
        {
            // Walks the tree depth-first, yielding each child before its own descendants.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        private sealed class FakeMasterForm : IMasterForm
        {
            /// <summary>
            /// Kept as public fields so the test can invoke the handlers the controller attached.
            /// </summary>
            public EventHandler AnalyseClicked, ChooseCameraClicked, InstallClicked, DumpClicked;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public List<IDriveInfo> Drives;
            public List<Firmware> Firmwares;
            public string Analysis, Message, Error;
            public int Progress;

            /// <summary>
            /// The explicit event accessors only add handlers. Removal is ignored, so a handler
            /// that is attached stays attached.
            /// </summary>
            event EventHandler IMasterForm.AnalyseClicked { add { AnalyseClicked += value; } remove { } }
            event EventHandler IMasterForm.ChooseCameraClicked { add { ChooseCameraClicked += value; } remove { } }
            event EventHandler IMasterForm.InstallClicked { add { InstallClicked += value; } remove { } }
            event EventHandler IMasterForm.DumpClicked { add { DumpClicked += value; } remove { } }

            public IDriveInfo SelectedDrive { get; set; }
            public Firmware SelectedFirmware { get; set; }

            public void ShowDrives(IEnumerable<IDriveInfo> drives) => Drives = drives.ToList();
            public void ShowFirmwares(IEnumerable<Firmware> firmwares) => Firmwares = firmwares.ToList();
            public void ShowAnalysis(string text, bool canDump) => Analysis = text;
            public void ShowProgress(int percent) => Progress = percent;
            public void SetBusy(bool busy) { }
            /// <summary>
            /// ShowMessage and ShowError both set Done, because either one ends an install.
            /// </summary>
            public void ShowMessage(string text) { Message = text; Done.Set(); }
            public void ShowError(string text) { Error = text; Done.Set(); }
            /// <summary>
            /// Always confirms, so any prompt lets the operation continue.
            /// </summary>
            public bool Confirm(string text) => true;
            /// <summary>
            /// Runs the delegate at once on the calling thread.
            /// </summary>
            public object Invoke(Delegate method) => method.DynamicInvoke();
        }
    }
}
