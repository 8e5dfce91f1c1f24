/*
 * Unpacks a zip archive held in memory into an existing folder, overwriting files, and re-raises
 * the library's progress events with itself as sender.
 */
using System;
using System.IO;
using CardSetup.Utils;
using Ionic.Zip;

namespace CardSetup
{
    public class ZipExtrator : IZipExtractor
    {
        public event EventHandler<ExtractProgressEventArgs> ExtractProgress;

        public void Extract(byte[] data, string destPath)
        {
            // Throws DirectoryNotFound before the archive is read; the folder is never created.
            CheckDirectoryExists(destPath);

            var zipFile = ZipFile.Read(new MemoryStream(data));
            try
            {
                zipFile.ExtractProgress += OnExtractProgress;
                zipFile.ExtractAll(destPath, ExtractExistingFileAction.OverwriteSilently);
            }
            finally
            {
                // Detaches the handler and disposes the archive even when extraction throws.
                zipFile.ExtractProgress -= OnExtractProgress;
                zipFile.Dispose();
            }
        }

        private void OnExtractProgress(object sender, ExtractProgressEventArgs e)
        {
            ExtractProgress.FireSafe(this, e);
        }

        private static void CheckDirectoryExists(string path)
        {
            var directoryInfo = new DirectoryInfo(path);
            if (!directoryInfo.Exists)
            {
                throw Exceptions.DirectoryNotFound(path);
            }
        }
    }
}
