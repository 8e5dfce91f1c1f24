/*
 * Tests the card analysis, camera override, install, dump and format steps against a FakeDrive.
 * Each test gets a new drive and resets the static Program switches on disposal. Format tests put
 * shell scripts named format and diskpart first on PATH; these record what they are handed. The
 * registry test round-trips a RegistryFile through a MemoryStream.
 */
using System;
using System.IO;
using System.Linq;
using CardSetup.UI;
using Xunit;

namespace CardSetup.Tests
{
    public sealed class FormatterTests : IDisposable
    {
        private readonly FakeDrive drive = new FakeDrive();

        public void Dispose()
        {
            // Program switches are static and shared by every test. Resetting them here keeps one
            // test's settings out of the next, and the assembly runs tests one at a time so no two
            // tests see them together.
            Program.NoFormat = Program.NoQuickFormat = Program.NoDisconnectFormat = Program.Fat16Volume2Gb = false;
            Program.ClusterSize = "";
            drive.Dispose();
        }

        [Fact]
        public void AnalyseReadsCameraAndChoosesFormat()
        {
            drive.AddPhoto("supported.jpg");

            var formatter = drive.Analyse();

            Assert.Equal("Canon PowerShot A720 IS", formatter.CameraModel);
            Assert.Equal("Firmware Version 1.00", formatter.FirmwareRevision);
            Assert.True(formatter.IsCameraDetected);
            Assert.True(formatter.IsFirmwareSupported);
            Assert.Equal("A720_100", formatter.BundleName);
            Assert.Equal(SizeCheckResult.Normal, formatter.DriveSizeCheckResult);
            Assert.Equal("FAT", formatter.FormatFileSystem);
            Assert.Equal("", formatter.FormatClusterSize);
            Assert.False(formatter.CreateVolume);
            Assert.False(formatter.IsPSmodBootable);
            Assert.False(formatter.DriveHasExtraFiles);
        }

        [Fact]
        public void AnalyseFindsBootMarkAndExtraFiles()
        {
            // The second copy under another name is what makes DriveHasExtraFiles true.
            drive.AddPhoto("supported.jpg");
            drive.AddPhoto("supported.jpg", "second.jpg");
            "BOOTDISK".Select(c => (byte)c).ToArray().CopyTo(drive.BootSector, Formatter.BootableMarkOffsetFAT16);

            var formatter = drive.Analyse();

            Assert.True(formatter.IsPSmodBootable);
            Assert.True(formatter.DriveHasExtraFiles);
        }

        [Fact]
        public void AnalyseOfDriveNotReadyFails()
        {
            // Analysing a drive that is not ready is expected to throw ApplicationException.
            drive.IsReady = false;

            Assert.Throws<ApplicationException>(() => drive.Analyse());
        }

        [Fact]
        public void CameraIsChosenByHandOnlyWhenNotDetected()
        {
            // With no photo on the card nothing is detected, and that is the one case where
            // choosing the camera by hand is allowed.
            var formatter = drive.Analyse();
            Assert.False(formatter.IsJpegFound);
            Assert.False(formatter.IsFirmwareSupported);

            var firmware = formatter.Firmwares.First(f => f.BundleName == "G9_100");
            formatter.OverrideCameraModel(firmware.Model, firmware.Revision);

            Assert.True(formatter.IsCameraOverridden);
            Assert.True(formatter.IsFirmwareSupported);
            Assert.Equal("G9_100", formatter.BundleName);
            Assert.Equal("Movie mode is not supported by PSmod on this camera.", formatter.GetWarning());

            // Once a photo is present and the card is analysed again, the override is refused and
            // the detected model stands.
            drive.AddPhoto("supported.jpg");
            formatter.AnalizeCard();
            Assert.Throws<ApplicationException>(() => formatter.OverrideCameraModel(firmware.Model, firmware.Revision));
            Assert.Equal("Canon PowerShot A720 IS", formatter.CameraModel);
        }

        [Fact]
        public void InstallWritesPSmodAndBootMark()
        {
            // NoFormat keeps the install from trying to format the temporary folder.
            Program.NoFormat = true;
            drive.AddPhoto("supported.jpg");
            var formatter = drive.Analyse();
            var progressEvents = 0;
            formatter.ExtractProgress += (sender, e) => progressEvents++;

            ApplicationController.Install(formatter);

            Assert.True(File.Exists(drive.GetPathOnDrive("PSm", "common.txt")));
            Assert.True(File.Exists(drive.GetPathOnDrive("PSm", "A720_100.txt")));
            Assert.True(File.Exists(drive.GetPathOnDrive("DISKBOOT.BIN")));
            Assert.True(File.Exists(drive.GetPathOnDrive("PSm", "config.dat")));
            Assert.Equal("BOOTDISK", drive.MarkAt(Formatter.BootableMarkOffsetFAT16, 8));
            Assert.True(formatter.IsSuccessFileExists());
            Assert.True(progressEvents > 0);
        }

        [Fact]
        public void DumpWritesDumperAndScriptMark()
        {
            // A photo from a camera with no supported firmware leads to the dump path: the camera
            // is detected but not supported.
            drive.AddPhoto("unsupported.jpg");
            var formatter = drive.Analyse();
            Assert.True(formatter.IsCameraDetected);
            Assert.False(formatter.IsFirmwareSupported);

            formatter.UploadDumper();
            formatter.SetScriptMarkInBootSector();

            Assert.True(File.Exists(drive.GetPathOnDrive("DUMPER.txt")));
            Assert.Equal("SCRIPT", drive.MarkAt(0x1F0, 6));
        }

        [Fact]
        public void MissingBundleStopsUpload()
        {
            // This folder holds only the data file and none of the bundles, so UploadBundle is
            // expected to throw an Exception whose message names A720_100.
            var folder = Path.Combine(drive.RootDirectoryPath, "firmwares");
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmwares", FirmwareManager.DataFileName),
                      Path.Combine(folder, FirmwareManager.DataFileName));
            drive.AddPhoto("supported.jpg");
            // The formatter is built directly, not through Analyse, so the firmware folder can be
            // chosen. AnalizeCard must run before UploadBundle.
            var formatter = new Formatter(drive, new Future<IExifTool>(() => new ExifTool()), new FirmwareManager(folder));
            formatter.AnalizeCard();

            var error = Assert.Throws<Exception>(() => formatter.UploadBundle());
            Assert.Contains("A720_100", error.Message);
        }

        /// <summary>
        /// Worked cases by size: 8 MB is too small, 2048 MB is normal FAT, 3072 MB moves to FAT32,
        /// and 5120 MB is large with a 4095 volume. The mark offset follows the file system.
        /// </summary>
        [Theory]
        [InlineData(8, SizeCheckResult.NotEnoughSize, "FAT", null, Formatter.BootableMarkOffsetFAT16)]
        [InlineData(2048, SizeCheckResult.Normal, "FAT", null, Formatter.BootableMarkOffsetFAT16)]
        [InlineData(3072, SizeCheckResult.Normal, "FAT32", null, Formatter.BootableMarkOffsetFAT32)]
        [InlineData(5120, SizeCheckResult.Large, "FAT32", 4095, Formatter.BootableMarkOffsetFAT32)]
        public void SizeChoosesFileSystemAndVolume(long sizeMb, SizeCheckResult size, string fileSystem, int? volumeSize, int markOffset)
        {
            // Converts megabytes to bytes in long arithmetic, for example 5120 MB to 5,368,709,120
            // bytes, which would overflow an int.
            drive.TotalSize = sizeMb * 1024 * 1024;
            drive.AddPhoto("supported.jpg");

            var formatter = drive.Analyse();

            Assert.Equal(size, formatter.DriveSizeCheckResult);
            Assert.Equal(fileSystem, formatter.FormatFileSystem);
            Assert.Equal(volumeSize, formatter.VolumeSize);
            Assert.Equal(markOffset, formatter.PSmodBootableMarkOffset);
        }

        /// <summary>
        /// The firmware changes the outcome on large cards. SX10_101 keeps FAT at 3072 MB and needs
        /// a 32767 volume at 65536 MB. G9_100 at 5120 MB gets FAT32 with 32K clusters but no
        /// volume, while A720_100 at the same size gets 4095.
        /// </summary>
        [Theory]
        [InlineData("SX10_101", 3072, "FAT", "", null)]
        [InlineData("SX10_101", 65536, "FAT32", "32K", 32767)]
        [InlineData("G9_100", 5120, "FAT32", "32K", null)]
        public void FirmwareDecidesLargeCards(string bundle, long sizeMb, string fileSystem, string clusterSize, int? volumeSize)
        {
            drive.TotalSize = sizeMb * 1024 * 1024;
            // No photo is added, so the card stays undetected and the camera can be chosen by
            // hand.
            var formatter = drive.Analyse();
            // A camera chosen before, with a volume of its own on a large card, leaves none behind.
            var earlier = formatter.Firmwares.First(f => f.BundleName == "A720_100");
            formatter.OverrideCameraModel(earlier.Model, earlier.Revision);
            var firmware = formatter.Firmwares.First(f => f.BundleName == bundle);

            formatter.OverrideCameraModel(firmware.Model, firmware.Revision);

            Assert.Equal(fileSystem, formatter.FormatFileSystem);
            Assert.Equal(clusterSize, formatter.FormatClusterSize);
            Assert.Equal(volumeSize, formatter.VolumeSize);
        }

        [Fact]
        public void SwitchesForceFatVolumeAndClusterSize()
        {
            // On a 16 GB card the switches override the size rules, giving FAT with a 2047 volume,
            // 16K clusters and the FAT16 mark offset.
            drive.TotalSize = 16 * FakeDrive.Gb;
            drive.AddPhoto("supported.jpg");
            Program.Fat16Volume2Gb = true;
            Program.ClusterSize = "16K";

            var formatter = drive.Analyse();

            Assert.Equal("FAT", formatter.FormatFileSystem);
            Assert.Equal(2047, formatter.VolumeSize);
            Assert.Equal("16K", formatter.FormatClusterSize);
            Assert.Equal(Formatter.BootableMarkOffsetFAT16, formatter.PSmodBootableMarkOffset);
        }

        [Fact]
        public void CanonFormattedCardGetsVersionRequest()
        {
            // A card carrying the Formatter.CanonDc label is expected to get the request file even
            // when formatting itself is skipped.
            Program.NoFormat = true;
            drive.VolumeLabel = Formatter.CanonDc;

            drive.Analyse().FormatDrive();

            Assert.True(File.Exists(drive.GetPathOnDrive(Formatter.ReqFileName)));
        }

        [Fact]
        public void FormatDriveRepartitionsThenFormatsWithSwitches()
        {
            drive.TotalSize = 5 * FakeDrive.Gb;
            drive.AddPhoto("supported.jpg");
            var formatter = drive.Analyse();
            // With exit code 0, the 5 GB card is expected to repartition to 4095 and format as
            // FAT32 with 32K clusters. The /Q and /X flags appear only while the quick and
            // disconnect switches are off.
            using (var tools = new FakeTools(drive, 0))
            {
                formatter.FormatDrive();
                Assert.Contains("size=4095", tools.DiskpartScript);
                Assert.Equal(drive.Name + " /FS:FAT32 /V:CARD /A:32K /Q /X /Y", tools.FormatArguments);

                Program.NoQuickFormat = Program.NoDisconnectFormat = true;
                formatter.FormatDrive();
                Assert.Equal(drive.Name + " /FS:FAT32 /V:CARD /A:32K /Y", tools.FormatArguments);
            }
        }

        [Fact]
        public void FailedFormatStops()
        {
            var formatter = drive.Analyse();
            // Exit code 1 from format is expected to surface as ApplicationException.
            using (new FakeTools(drive, 1))
            {
                Assert.Throws<ApplicationException>(() => formatter.FormatDrive());
            }
        }

        [Fact]
        public void RegistryFileReadsBackWhatWasWritten()
        {
            var written = new RegistryFile
                              {
                                  CardId = new CardId("card"),
                                  FormatFileSystem = "FAT",
                                  IsJpegFound = true,
                                  IsCameraDetected = true,
                                  IsFirmwareSupported = false,
                                  CameraModel = "model",
                                  FirmwareRevision = "revision",
                                  PSmodVersion = "bundle"
                              };
            var stream = new MemoryStream();
            written.WriteTo(new BinaryWriter(stream));
            // Rewinds the stream so ReadFrom starts at the first byte written. Otherwise it would
            // start at the end of the stream.
            stream.Position = 0;

            var read = RegistryFile.ReadFrom(new BinaryReader(stream));

            Assert.Equal(written, read);
            // The creation time must come back in UTC, not converted to local time.
            Assert.Equal(DateTimeKind.Utc, read.CreationTime.Kind);
        }

        /// <summary>
        /// format and diskpart on PATH that record what they are handed and exit with the given code.
        /// </summary>
        private sealed class FakeTools : IDisposable
        {
            private readonly string folder;
            /// <summary>
            /// Captured at construction so Dispose can restore the PATH that was in force before.
            /// </summary>
            private readonly string path = Environment.GetEnvironmentVariable("PATH");

            public FakeTools(FakeDrive drive, int exitCode)
            {
                // The folder sits under the drive root, so deleting the drive also removes the
                // scripts.
                folder = drive.GetPathOnDrive("tools");
                Directory.CreateDirectory(folder);
                // The format script writes all its arguments to format.args, separated by spaces,
                // then exits with the chosen code.
                Write("format", "echo \"$@\" > " + folder + "/format.args; exit " + exitCode);
                // The diskpart script copies the file named by its second argument, so the test
                // can read the script it was given.
                Write("diskpart", "cp \"$2\" " + folder + "/diskpart.script");
                // Uses ':' as the separator and puts the folder first, so these scripts are found
                // before any other format or diskpart.
                Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
            }

            /// <summary>
            /// Trim drops the newline that echo appends.
            /// </summary>
            public string FormatArguments => File.ReadAllText(Path.Combine(folder, "format.args")).Trim();
            public string DiskpartScript => File.ReadAllText(Path.Combine(folder, "diskpart.script"));

            private void Write(string name, string script)
            {
                var file = Path.Combine(folder, name);
                File.WriteAllText(file, "#!/bin/sh\n" + script + "\n");
                // The script must be executable before it can be started. Waiting for chmod to
                // finish means it is ready before any test step runs it.
                System.Diagnostics.Process.Start("chmod", "+x " + file).WaitForExit();
            }

            public void Dispose() => Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
