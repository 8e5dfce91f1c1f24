/*
 * Starts the application. It hooks loading of assemblies embedded as resources and turns
 * command-line switches into static properties read elsewhere; Formatter reads NoFormat,
 * Fat16Volume2Gb and ClusterSize. It then optionally raises logging to Debug and runs either the
 * developer form or the master form.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CardSetup.UI;
using NLog;

namespace CardSetup
{
    static class Program
    {
        public static bool IsDevMode { get; set; }
        public static bool IsDebug { get; set; }
        public static bool NoQuickFormat { get; set; }
        public static bool NoDisconnectFormat { get; set; }
        public static bool NoFormat { get; set; }
        public static bool Fat16Volume2Gb { get; set; }
        public static string ClusterSize { get; set; }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Resolve all embedded assemblies.
            AppDomain.CurrentDomain.AssemblyResolve +=
                (sender, e) =>
                    {
                        // Example: with entry assembly "CardSetup" and a request for "Ionic.Zip,
                        // Version=...", the resource looked up is "CardSetup.Ionic.Zip.dll".
                        var resourceName = string.Format("{0}.{1}.dll", Assembly.GetEntryAssembly().GetName().Name, new AssemblyName(e.Name).Name);

                        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                        {
                            // Returning null lets the runtime report the load failure as it would
                            // without this handler.
                            if (stream == null)
                                return null;

                            var assemblyData = new byte[stream.Length];
                            stream.Read(assemblyData, 0, assemblyData.Length);
                            return Assembly.Load(assemblyData);
                        }
                    };

            // Each switch must equal a whole argument exactly, case included, since Contains
            // compares array elements.
            IsDevMode = args.Contains("--devmode");
            IsDebug = args.Contains("--debug");
            NoQuickFormat = args.Contains("--noQ");
            NoDisconnectFormat = args.Contains("--noX");
            NoFormat = args.Contains("--noFormat");
            ClusterSize = ReadClusterSize(args);
            // Forces a FAT partition of 2047 MB, or the card's own size when that is smaller.
            Fat16Volume2Gb = args.Contains("--size2fat16");

            if (IsDebug)
            {
                // Enables Debug on every rule, then reconfigures so loggers already created in
                // static fields pick up the change.
                foreach (var rule in LogManager.Configuration.LoggingRules)
                    rule.EnableLoggingForLevel(LogLevel.Debug);
                LogManager.ReconfigExistingLoggers();
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Form form;
            if (IsDevMode)
            {
                form = new DevModeForm();
            }
            else
            {
                form = new MasterForm();
                // The controller is tied to the master form before the message loop starts; dev
                // mode skips this.
                ApplicationController.Initialize((IMasterForm)form);
            }

            Application.Run(form);
        }

        private static string ReadClusterSize(string[] args)
        {
            // Uses the first argument with the prefix: "--cluster-size=64K" gives "64K". No such
            // argument gives "", which GetFormatClusterSize treats as absent.
            var clusterValue = args.FirstOrDefault(a => a.StartsWith("--cluster-size="));
            if (clusterValue == null)
                return "";

            return clusterValue.Replace("--cluster-size=", "");
        }
    }
}
