/*
 * Repartitions the card by running diskpart with a script built from a resource template, the
 * drive name and the size. On Windows XP, or when diskpart exits with -1, it shows a message and
 * ends the application.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CardSetup.Properties;
using CardSetup.Utils;
using Mars.Common.Tools;
using NLog;

namespace CardSetup
{
    public class VolumeCreator
    {
        private const string ScriptFileName = "create-volume.txt";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        private readonly IDriveInfo driveInfo;

        public VolumeCreator(IDriveInfo driveInfo)
        {
            this.driveInfo = driveInfo;
        }

        /// <summary>
        /// Non-zero exit codes other than -1 are only logged and the method returns normally, so a
        /// caller such as FormatDrive goes on to format.
        /// </summary>
        public void CreateVolume(Int32 volumeSizeMb)
        {
            logger.Info("Creating {1}Mb partition on disk {0}", driveInfo.Name, volumeSizeMb);

            // AbortApplication aborts the current thread, so the steps below are not reached on
            // Windows XP.
            if (OSVersionUtils.IsWinXp)
            {
                logger.Fatal("Cann't repartition disk on Windows XP. Aborting.");
                AbortApplication(Resources.VolumeCreator_WindowsXP_NotSupported);
            }

            var script = GenerateCreatePartitionScript(driveInfo.Name, volumeSizeMb);
            // Uses a fixed name in the temp folder, so any existing file of that name is
            // overwritten.
            var tempScriptFile = Path.Combine(Path.GetTempPath(), ScriptFileName); 
            File.WriteAllText(tempScriptFile, script);

            using (new TemporaryFile(tempScriptFile))
            {
                var arguments = string.Format("/s {0}", tempScriptFile);
                // diskpart /s runs the commands from the script file without prompting.
                var result = ProcessInvoker.ExecuteWith("diskpart", arguments);
    
                if(result.ExitCode == 0)
                {
                    logger.Info("Done: creating {1}Mb partition on disk {0}", driveInfo.Name, volumeSizeMb);
                }
                else
                {
                    logger.Fatal("Error creating {2}Mb partition on disk {0}. ExitCode = {1}", driveInfo.Name, result.ExitCode, volumeSizeMb);
                    if (result.ExitCode == -1)
                        AbortApplication(Resources.VolumeCreator_RerunAsAdmin);
                }
            }
        }

        private string GenerateCreatePartitionScript(string name, int sizeMb)
        {
            // The template receives the drive name as {0} and the size in MB as {1}.
            return string.Format(Resources.CreateNormalPartitionScript, name, sizeMb);
        }

        private static void AbortApplication(string message)
        {
            MessageBox.Show(message, Resources.Error);
            Application.Exit();
            Application.DoEvents();
            // After the message and the request to exit the message loop, aborting the current
            // thread raises ThreadAbortException, so the caller's code does not continue.
            Thread.CurrentThread.Abort();
        }
    }
}
