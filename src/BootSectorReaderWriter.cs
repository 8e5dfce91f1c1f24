using System.Linq;
using System.Text;

namespace CardSetup
{
    /// <summary>
    /// Reads and writes an ASCII mark at an offset of the drive's boot sector.
    /// </summary>
    public class BootSectorReaderWriter
    {
        private readonly IDriveInfo driveInfo;
        private readonly int offset;
        private readonly byte[] value;

        public BootSectorReaderWriter(IDriveInfo driveInfo, int offset, string value)
        {
            Guard.ArgumentNotNull(driveInfo, "driveInfo");
            Guard.ArgumentNotNull(value, "value");

            this.driveInfo = driveInfo;
            this.offset = offset;
            this.value = Encoding.ASCII.GetBytes(value);
        }

        public bool IsValueExists()
        {
            var sector = driveInfo.ReadBootSector();

            return sector.Skip(offset).Take(value.Length).SequenceEqual(value);
        }

        public void WriteValue()
        {
            // The rest of the sector is written back as it was read.
            var sector = driveInfo.ReadBootSector();
            value.CopyTo(sector, offset);
            driveInfo.WriteBootSector(sector);
        }
    }
}
