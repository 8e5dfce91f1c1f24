/*
 * Adapts a System.IO.DriveInfo to IDriveInfo, passing most members straight through. IsWritable
 * probes by creating a file. The sector size and boot sector calls go to extension methods on
 * DriveInfo brought in from CardSetup.Utils.
 */
using System;
using System.IO;
using CardSetup.Utils;

namespace CardSetup
{
    /// <summary>
    /// IDriveInfo over a System.IO.DriveInfo; the boot sector is reached through the raw volume.
    /// </summary>
    public class DriveInfoWrapper : IDriveInfo
    {
        private readonly DriveInfo driveInfo;

        public DriveInfoWrapper(DriveInfo driveInfo)
        {
            Guard.ArgumentNotNull(driveInfo, "driveInfo");

            this.driveInfo = driveInfo;
        }

        public string Name
        {
            get { return driveInfo.Name; }
        }

        public bool IsReady
        {
            get { return driveInfo.IsReady; }
        }

        public bool IsWritable
        {
            get
            {
                // A file written and deleted at the root tells a write-protected card apart.
                var probe = GetPathOnDrive(Guid.NewGuid().ToString("N"));
                // The probe is named by a new GUID in "N" form (32 hex digits), so it can't hit an
                // existing file. Only IOException and UnauthorizedAccessException mean not
                // writable; any other exception leaves the getter.
                try
                {
                    File.Create(probe).Close();
                    File.Delete(probe);
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }

        public long TotalSize
        {
            get { return driveInfo.TotalSize; }
        }

        public ulong SectorSize
        {
            get { return driveInfo.GetSectorSize(); }
        }

        public string VolumeLabel
        {
            get { return driveInfo.VolumeLabel; }
        }

        public string RootDirectoryPath
        {
            get { return driveInfo.RootDirectory.FullName; }
        }

        public FileInfo[] GetFiles(string mask, SearchOption searchOption)
        {
            return driveInfo.RootDirectory.GetFiles(mask, searchOption);
        }

        /// <summary>
        /// The parts are joined first and then placed under the root, so GetPathOnDrive("A",
        /// "b.txt") on "E:\" gives "E:\A\b.txt". A rooted part makes Path.Combine drop the parts
        /// before it.
        /// </summary>
        public string GetPathOnDrive(params string[] path)
        {
            return Path.Combine(RootDirectoryPath, Path.Combine(path));
        }

        public byte[] ReadBootSector()
        {
            return driveInfo.ReadBootSector();
        }

        public void WriteBootSector(byte[] buffer)
        {
            driveInfo.WriteBootSector(buffer);
        }

        /// <summary>
        /// Combo boxes show an item's ToString, so the drive lists display the drive name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
