// Stand-in for the outside library Mars.Common.Tools, which can't be had here: only the members
// that CardSetup calls.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace Mars.Common.Tools
{
    public static class WMI
    {
        /// <summary>
        /// Answers no objects: Windows' WMI is not here, so callers take their own fallback.
        /// </summary>
        public static ManagementBaseObject[] GetAllFromWMIQuery(string query)
        {
            return new ManagementBaseObject[0];
        }
    }

    public static class OSVersionUtils
    {
        public static bool IsWinXp
        {
            get
            {
                var os = Environment.OSVersion;
                return os.Platform == PlatformID.Win32NT && os.Version.Major == 5;
            }
        }
    }

    /// <summary>
    /// Deletes the file when disposed.
    /// </summary>
    public class TemporaryFile : IDisposable
    {
        private readonly string path;

        public TemporaryFile(string path)
        {
            this.path = path;
        }

        public void Dispose()
        {
            File.Delete(path);
        }
    }

    public class ProcessResult
    {
        public int ExitCode { get; set; }
    }

    public static class ProcessInvoker
    {
        /// <summary>
        /// Runs the program to its end; exit code -1 when it can't be started.
        /// </summary>
        public static ProcessResult ExecuteWith(string program, string arguments)
        {
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    return new ProcessResult { ExitCode = process.ExitCode };
                }
            }
            catch (Win32Exception)
            {
                return new ProcessResult { ExitCode = -1 };
            }
        }
    }
}
