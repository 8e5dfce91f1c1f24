/*
 * The card drive as the setup code sees it: size and state queries, files under the root, and raw
 * boot sector reads and writes. DriveInfoWrapper implements it over System.IO.DriveInfo.
 */
using System.IO;

namespace CardSetup
{
    /// <summary>
    /// The card being set up.
    /// </summary>
    public interface IDriveInfo
    {
        string Name { get; }
        bool IsReady { get; }
        bool IsWritable { get; }
        long TotalSize { get; }
        ulong SectorSize { get; }
        string VolumeLabel { get; }
        string RootDirectoryPath { get; }

        FileInfo[] GetFiles(string mask, SearchOption searchOption);
        string GetPathOnDrive(params string[] path);

        byte[] ReadBootSector();
        void WriteBootSector(byte[] buffer);
    }
}
