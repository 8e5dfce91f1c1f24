/*
 * Gives tests a card they can analyse and install onto. A fresh temporary folder acts as the drive
 * root, a 512-byte array acts as its boot sector, and settable properties control readiness,
 * writability, size and label. Photos are copied from the Data folder beside the test assembly.
 * Analyse wires the drive to the exif tool and firmware manager that the application builds, and
 * Dispose deletes the whole folder.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CardSetup.Tests
{
    /// <summary>
    /// A card for the tests: a temporary folder and a boot sector in memory.
    /// </summary>
    public sealed class FakeDrive : IDriveInfo, IDisposable
    {
        public const long Gb = 1024L * 1024 * 1024;

        /// <summary>
        /// Tests write marks straight into this array. Its length is also reported as SectorSize,
        /// so a buffer sized by SectorSize matches it.
        /// </summary>
        public readonly byte[] BootSector = new byte[512];

        public FakeDrive(long totalSize = Gb)
        {
            // The "N" format gives the GUID as 32 hex digits without dashes, so every drive gets a
            // folder of its own.
            RootDirectoryPath = Path.Combine(Path.GetTempPath(), "card-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(RootDirectoryPath);
            TotalSize = totalSize;
            IsReady = true;
            IsWritable = true;
            VolumeLabel = "CARD";
        }

        public string Name => RootDirectoryPath;
        public bool IsReady { get; set; }
        public bool IsWritable { get; set; }
        public long TotalSize { get; set; }
        public ulong SectorSize => (ulong)BootSector.Length;
        public string VolumeLabel { get; set; }
        public string RootDirectoryPath { get; }

        public FileInfo[] GetFiles(string mask, SearchOption searchOption) =>
            new DirectoryInfo(RootDirectoryPath).GetFiles(mask, searchOption);

        public string GetPathOnDrive(params string[] path) => Path.Combine(RootDirectoryPath, Path.Combine(path));

        /// <summary>
        /// Returns a copy, so changes to the returned buffer reach the sector only through
        /// WriteBootSector.
        /// </summary>
        public byte[] ReadBootSector() => (byte[])BootSector.Clone();

        /// <summary>
        /// A buffer longer than 512 bytes makes CopyTo throw. A shorter one overwrites only the
        /// leading bytes.
        /// </summary>
        public void WriteBootSector(byte[] buffer) => buffer.CopyTo(BootSector, 0);

        /// <summary>
        /// Decodes length bytes from offset as ASCII so a test can compare a mark with a plain
        /// string.
        /// </summary>
        public string MarkAt(int offset, int length) => Encoding.ASCII.GetString(BootSector, offset, length);

        /// <summary>
        /// target defaults to the photo's own name. File.Copy does not overwrite, so copying the
        /// same target twice throws.
        /// </summary>
        public void AddPhoto(string name, string target = null) =>
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name), GetPathOnDrive(target ?? name));

        /// <summary>
        /// A Formatter joined as the program joins it, analysed.
        /// </summary>
        public Formatter Analyse() =>
            UI.ApplicationController.AnalyseDrive(this, new Future<IExifTool>(() => new ExifTool()),
                                                  UI.ApplicationController.CreateFirmwareManager());

        /// <summary>
        /// Deletes recursively, which also removes any files or tool scripts the tests left inside.
        /// </summary>
        public void Dispose() => Directory.Delete(RootDirectoryPath, true);
    }
}
