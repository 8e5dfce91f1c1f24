/*
 * Runs the Windows format program on the card and treats a nonzero exit code as failure. The
 * command line is built from the constructor values and from two static Program switches, which
 * are read on each call.
 */
using System.Text;
using Mars.Common.Tools;
using NLog;

namespace CardSetup
{
    /// <summary>
    /// Formats the drive with Windows' format program.
    /// </summary>
    public class DriveFormatter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IDriveInfo driveInfo;
        private readonly string fileSystem;
        private readonly string label;
        private readonly string clusterSize;

        public DriveFormatter(IDriveInfo driveInfo, string fileSystem, string label, string clusterSize)
        {
            Guard.ArgumentNotNull(driveInfo, "driveInfo");

            this.driveInfo = driveInfo;
            this.fileSystem = fileSystem;
            this.label = label;
            this.clusterSize = clusterSize;
        }

        public void FormatDrive()
        {
            // format takes the drive as "E:", without the trailing backslash of DriveInfo.Name.
            var arguments = new StringBuilder();
            // For "E:\", FAT32 and label PSMOD this gives "E: /FS:FAT32 /V:PSMOD".
            arguments.AppendFormat("{0} /FS:{1} /V:{2}", driveInfo.Name.TrimEnd('\\'), fileSystem, label);
            // When the cluster size is null or empty, /A is left out and format picks the
            // allocation unit itself.
            if (!string.IsNullOrEmpty(clusterSize))
                arguments.AppendFormat(" /A:{0}", clusterSize);
            if (!Program.NoQuickFormat)
                arguments.Append(" /Q");
            if (!Program.NoDisconnectFormat)
                arguments.Append(" /X");
            // /Y answers format's confirmation prompt so the process never waits for input; with
            // cluster size 4096 and both switches off, the full line is "E: /FS:FAT32 /V:PSMOD
            // /A:4096 /Q /X /Y".
            arguments.Append(" /Y");

            logger.Info("Formatting drive: format {0}", arguments);

            var result = ProcessInvoker.ExecuteWith("format", arguments.ToString());
            // The failure is logged and then thrown as an ApplicationException that carries the
            // exit code.
            if (result.ExitCode != 0)
            {
                logger.Error("Formatting drive {0} failed. ExitCode = {1}", driveInfo.Name, result.ExitCode);
                throw Exceptions.CantFormatDrive(driveInfo.Name, result.ExitCode);
            }

            logger.Info("Formatting drive done");
        }
    }
}
