/*
 * Loads every firmware line once, in the constructor, and then answers lookups by exact model and
 * revision. An unknown pair gives null, false or an empty string instead of an error. Bundle zips
 * are read from disk only when asked for.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CardSetup
{
    /// <summary>
    /// The supported firmwares from firmwares.txt, one per line:
    /// model;revision;bundle;supports large volume;FAT for cards below 4 GB;warning.
    /// Each bundle is the zip file named after it in the same folder.
    /// </summary>
    public class FirmwareManager : IFirmwareManager
    {
        public const string DataFileName = "firmwares.txt";

        private readonly string directory;
        private readonly List<Firmware> firmwares;

        public FirmwareManager(string directory)
        {
            this.directory = directory;
            // Blank lines and lines whose first character is '#' are skipped; a '#' after leading
            // spaces is not. Fields aren't trimmed, a line with fewer than six fields throws
            // IndexOutOfRangeException, and fields 3 and 4 must parse as bool ("true"/"False") or
            // FormatException ends construction. "M;1.0;b1;True;False;" gives warning "". A
            // warning that contains ';' is cut at the first one.
            firmwares = File.ReadAllLines(Path.Combine(directory, DataFileName))
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split(';'))
                .Select(fields => new Firmware
                                      {
                                          Model = fields[0],
                                          Revision = fields[1],
                                          BundleName = fields[2],
                                          SupportsLargeVolume = bool.Parse(fields[3]),
                                          UseFat16For4GbVolume = bool.Parse(fields[4]),
                                          Warning = fields[5]
                                      })
                .ToList();
        }

        public IEnumerable<Firmware> Firmwares
        {
            get { return firmwares; }
        }

        private Firmware Find(string model, string revision)
        {
            // The comparison is case-sensitive and ordinal, and with duplicate lines the first one
            // wins.
            return firmwares.FirstOrDefault(f => f.Model == model && f.Revision == revision);
        }

        public bool IsFirmwareSupported(string model, string revision)
        {
            return Find(model, revision) != null;
        }

        public string GetBundleName(string model, string revision)
        {
            var firmware = Find(model, revision);
            return firmware == null ? null : firmware.BundleName;
        }

        public bool SupportsLargeVolume(string model, string revision)
        {
            var firmware = Find(model, revision);
            return firmware != null && firmware.SupportsLargeVolume;
        }

        public bool UseFat16For4GbVolume(string model, string revision)
        {
            var firmware = Find(model, revision);
            return firmware != null && firmware.UseFat16For4GbVolume;
        }

        /// <summary>
        /// Returns null both for an unknown pair and for a missing zip; otherwise the whole file is
        /// read into memory. Bundle "b1" means "&lt;directory&gt;\b1.zip".
        /// </summary>
        public byte[] ReadBundleData(string model, string revision)
        {
            var bundleName = GetBundleName(model, revision);
            if (bundleName == null)
                return null;

            var path = Path.Combine(directory, bundleName + ".zip");
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public string GetWarning(string model, string revision)
        {
            var firmware = Find(model, revision);
            // An unknown pair gives an empty string, not null.
            return firmware == null ? string.Empty : firmware.Warning;
        }
    }
}
