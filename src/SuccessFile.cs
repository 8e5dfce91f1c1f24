/*
 * Manages an empty marker file at the drive path given for "success": it creates, deletes or tests
 * for the file and logs each step.
 */
using System.IO;
using NLog;

namespace CardSetup
{
    public class SuccessFile
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IDriveInfo driveInfo;
        private string SuccessFilePath
        {
            get { return driveInfo.GetPathOnDrive("success"); }
        }

        public SuccessFile(IDriveInfo driveInfo)
        {
            this.driveInfo = driveInfo;
        }

        public void Create()
        {
            logger.Info("Creating success file");
            // File.Create returns an open stream; closing it at once leaves an empty file that can
            // later be tested or deleted.
            File.Create(SuccessFilePath).Close();
            logger.Info("Creating success file done");
        }

        public void Delete()
        {
            logger.Info("Deleting success file");
            // File.Delete does not throw when the file is already absent.
            File.Delete(SuccessFilePath);
            logger.Info("Deleting success file done");
        }

        public bool Exists()
        {
            var result = File.Exists(SuccessFilePath);
            if (result)
            {
                logger.Info("Success file found");
            }
            else
            {
                // A missing file is logged at error level, though the method just returns false.
                logger.Error("Success file not found");
            }

            return result;
        }
    }
}
