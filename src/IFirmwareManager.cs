using System.Collections.Generic;

namespace CardSetup
{
    public interface IFirmwareManager
    {
        IEnumerable<Firmware> Firmwares { get; }

        bool IsFirmwareSupported(string model, string revision);
        string GetBundleName(string model, string revision);
        bool SupportsLargeVolume(string model, string revision);
        bool UseFat16For4GbVolume(string model, string revision);
        /// <summary>
        /// The bundle's zip bytes, or null when the bundle is missing.
        /// </summary>
        byte[] ReadBundleData(string model, string revision);
        string GetWarning(string model, string revision);
    }
}
