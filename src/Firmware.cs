namespace CardSetup
{
    /// <summary>
    /// One supported camera firmware, a line of the firmware data file.
    /// </summary>
    public class Firmware
    {
        public string Model { get; set; }
        public string Revision { get; set; }
        public string BundleName { get; set; }
        public bool SupportsLargeVolume { get; set; }
        public bool UseFat16For4GbVolume { get; set; }
        public string Warning { get; set; }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Model, Revision);
        }
    }
}
