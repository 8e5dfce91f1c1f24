/*
 * Reads and writes the first sector of a lettered volume through a raw device handle, and uses WMI
 * to size the transfer. GetSectorSize walks the disks, then each disk's partitions, then each
 * partition's logical disks to find the one whose name matches the drive. It returns that
 * partition's block size, or 4096 when nothing matches. ReadBootSector and WriteBootSector both
 * take that size and build a device path through GetDevicePath and GetDriveLetter. They open that
 * path with the kernel32 CreateFile import declared in Win32Api.
 */
using System;
using System.IO;
using System.Management;
using Microsoft.Win32.SafeHandles;
using Mars.Common.Tools;
using NLog;

namespace CardSetup
{
    /// <summary>
    /// Holds the kernel32 CreateFile import; SetLastError keeps the Win32 error code available
    /// after a failed open.
    /// </summary>
    internal class Win32Api
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll",
                                                  SetLastError = true,
                                                  CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        internal static extern SafeFileHandle CreateFile(
            String lpFileName,
            FileAccess dwDesiredAccess, FileShare dwShareMode,
            UInt32 lpSecurityAttributes, FileMode dwCreationDisposition,
            UInt32 dwFlagsAndAttributes, UInt32 hTemplateFile);
    }
}

namespace CardSetup.Utils
{
    public static class DriveInfoExtensions
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns up to one sector from the start of the volume. BinaryReader.ReadBytes returns
        /// fewer bytes if the stream ends first, and the buffer is returned as read.
        /// </summary>
        public static byte[] ReadBootSector(this DriveInfo driveInfo)
        {
            var sectorSize = (int)GetSectorSize(driveInfo);
            var devicePath = GetDevicePath(driveInfo);
            byte[] buffer;

            // Shared read/write access lets other handles keep reading and writing the volume
            // while this one is open.
            using (SafeFileHandle handle = Win32Api.CreateFile(
                            devicePath,
                            FileAccess.Read, FileShare.ReadWrite,
                            0, FileMode.Open,
                            0, 0))
            {
                // A failed open yields an invalid handle rather than an exception, so it is
                // checked here and turned into a CantOpenDrive error naming the device path.
                if (handle.IsInvalid)
                    throw Exceptions.CantOpenDrive(devicePath);

                using (var reader = new BinaryReader(new FileStream(handle, FileAccess.Read)))
                {
                    // The new stream starts at offset zero, so these bytes are the volume's first
                    // sector.
                    buffer = reader.ReadBytes(sectorSize);
                    reader.Close();
                }

                handle.Close();
            }

            return buffer;
        }

        /// <summary>
        /// Matches by string: a logical disk named "E:" becomes "E:\", which equals DriveInfo.Name
        /// for drive E. The result is taken from the matching partition's BlockSize property.
        /// </summary>
        public static UInt64 GetSectorSize(this DriveInfo driveInfo)
        {
            log.Debug("Reading sector size of disk {0}", driveInfo.Name);

            var diskCollection = WMI.GetAllFromWMIQuery("SELECT DeviceID, BytesPerSector FROM Win32_DiskDrive");

            log.Debug("Enumerating drives", driveInfo.Name);
            foreach (var drive in diskCollection)
            {
                log.Debug("Quering for partitions of drive {0}", drive["DeviceID"]);
                // The disk's DeviceID is placed inside WQL ASSOCIATORS OF text, with doubled
                // braces escaping string.Format, to list the partitions on this disk.
                var partitionCollection = WMI.GetAllFromWMIQuery(string.Format("ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{0}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition", drive["DeviceID"]));

                log.Debug("Enumerating partitions of drive {0}", drive["DeviceID"]);
                foreach (var partition in partitionCollection)
                {
                    log.Debug("Quering for logical disks of partitions {0}", partition["DeviceID"]);
                    // Same pattern one level down: the logical disks (drive letters) mapped to
                    // this partition.
                    var logicalDiskCollection = WMI.GetAllFromWMIQuery(string.Format("ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{0}'}} WHERE AssocClass = Win32_LogicalDiskToPartition", partition["DeviceID"]));

                    log.Debug("Enumerating logical disks of partition {0}", partition["DeviceID"]);
                    foreach (var logicalDisk in logicalDiskCollection)
                    {
                        log.Debug("Testing logical disk {0}", logicalDisk["Name"]);
                        if (string.Format("{0}\\", logicalDisk["Name"]) == driveInfo.Name)
                        {
                            // The unboxing cast throws InvalidCastException if the property value
                            // is boxed as any type other than UInt64.
                            return (UInt64) partition["BlockSize"];
                        }
                    }
                }
            }

            // Fallback when no logical disk matches the drive name, including when the first query
            // returns no disks.
            return 4096;
        }

        private static string GetDevicePath(this DriveInfo driveInfo)
        {
            string driveLetter = GetDriveLetter(driveInfo);

            // Example: root name "E:\" gives letter "E:" and device path "\\.\E:", the Win32 form
            // for opening the volume itself rather than a file on it.
            return string.Format(@"\\.\{0}", driveLetter);
        }

        public static string GetDriveLetter(this DriveInfo driveInfo)
        {
            // Removes every backslash, so "E:\" becomes "E:".
            return driveInfo.Name.Replace(@"\", "");
        }

        public static void WriteBootSector(this DriveInfo driveInfo, byte[] buffer)
        {
            var sectorSize = (int)GetSectorSize(driveInfo);
            
            // The buffer must be exactly one sector, and this is checked before the device is
            // opened. For example, a 512-byte buffer is rejected when the size falls back to 4096,
            // and the disk is never touched.
            if (buffer.Length != sectorSize)
                throw Exceptions.BufferLengthIsOutOfRange(buffer.Length, sectorSize);

            var devicePath = GetDevicePath(driveInfo);

            using (SafeFileHandle handle = Win32Api.CreateFile(
                            devicePath,
                            FileAccess.Write, FileShare.ReadWrite,
                            0, FileMode.Open,
                            0, 0))
            {
                if (handle.IsInvalid)
                    throw Exceptions.CantOpenDrive(devicePath);

                using (var writer = new BinaryWriter(new FileStream(handle, FileAccess.Write)))
                {
                    // Writes the whole buffer at offset zero of the volume, replacing its first
                    // sector.
                    writer.Write(buffer);
                    writer.Close();
                }

                handle.Close();
            }
        }
    }
}
