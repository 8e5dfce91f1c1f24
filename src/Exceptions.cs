/*
 * Factory methods that build ApplicationExceptions with formatted messages but don't throw them;
 * callers throw the result, as DriveFormatter does with CantFormatDrive. ApplicationController
 * shows a caught exception's Message to the user, so these texts are what appears on screen.
 */
using System;

namespace CardSetup
{
    /// <summary>
    /// The errors of card setup, each an ApplicationException.
    /// </summary>
    public static class Exceptions
    {
        public static ApplicationException CantSetDriveAsBootable(string driveName)
        {
            return new ApplicationException(string.Format("Can't set drive {0} as bootable", driveName));
        }

        public static ApplicationException CantWriteScriptMark(string driveName)
        {
            return new ApplicationException(string.Format("Can't write the script mark on drive {0}", driveName));
        }

        public static ApplicationException DriveIsNotReady(string driveName)
        {
            return new ApplicationException(string.Format("Drive {0} is not ready", driveName));
        }

        /// <summary>
        /// This is the only factory here without a drive or path in its message.
        /// </summary>
        public static ApplicationException CameraModelOverrideWhenCameraIsDetected()
        {
            return new ApplicationException("The camera model can't be chosen when the camera is detected");
        }

        public static ApplicationException CantOpenDrive(string devicePath)
        {
            return new ApplicationException(string.Format("Can't open drive {0}", devicePath));
        }

        /// <summary>
        /// BufferLengthIsOutOfRange(1024, 512) gives "Buffer length 1024 doesn't match the sector
        /// size 512".
        /// </summary>
        public static ApplicationException BufferLengthIsOutOfRange(int length, int sectorSize)
        {
            return new ApplicationException(string.Format("Buffer length {0} doesn't match the sector size {1}", length, sectorSize));
        }

        public static ApplicationException DirectoryNotFound(string path)
        {
            return new ApplicationException(string.Format("Directory {0} not found", path));
        }

        /// <summary>
        /// CantFormatDrive("E:\", 1) gives "Can't format drive E:\. ExitCode = 1".
        /// </summary>
        public static ApplicationException CantFormatDrive(string driveName, int exitCode)
        {
            return new ApplicationException(string.Format("Can't format drive {0}. ExitCode = {1}", driveName, exitCode));
        }
    }
}
