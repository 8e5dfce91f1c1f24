/*
 * Holds the results of a card analysis and stores them as a binary record. WriteTo and ReadFrom
 * must keep the same field order, since the record carries no field names: version byte, creation
 * time, installer version, then the analysis values and the card id. A new instance stamps the
 * current UTC time and this assembly's version, and ReadFrom replaces both with the stored ones.
 * Equality and the hash cover every field, creation time included, so records stamped at different
 * moments never compare equal.
 */
using System;
using System.IO;
using System.Reflection;
using CardSetup.Utils;

namespace CardSetup
{
    public class RegistryFile
    {
        /// <summary>
        /// Format version written first; ReadFrom takes whatever byte is stored without checking
        /// it.
        /// </summary>
        private byte fileFormatVersion = 1;
        private DateTime creationTime;
        private Version installerVersion;

        internal byte FileFormatVersion
        {
            get { return fileFormatVersion; }
        }

        internal DateTime CreationTime
        {
            get { return creationTime; }
        }

        internal Version InstallerVersion
        {
            get { return installerVersion; }
        }

        public string FormatFileSystem
        {
            get; set;
        }

        public bool IsJpegFound
        {
            get; set;
        }

        public bool IsCameraDetected
        {
            get; set;
        }

        public bool IsFirmwareSupported
        {
            get; set;
        }

        public string CameraModel
        {
            get; set;
        }

        public string FirmwareRevision
        {
            get; set;
        }

        public string PSmodVersion
        {
            get; set;
        }

        public CardId CardId
        {
            get; set;
        }

        public RegistryFile()
        {
            // Same instant as DateTime.UtcNow; UTC keeps the stored time independent of the
            // machine's time zone.
            creationTime = DateTime.Now.ToUniversalTime();
            installerVersion = Assembly.GetExecutingAssembly().GetName().Version;
        }

        public void WriteTo(BinaryWriter writer)
        {
            writer.Write(fileFormatVersion);
            // BinaryWriter has no overloads for DateTime or Version, so these calls go to Write
            // extension methods; ReadFrom uses the matching ReadDateTime and ReadVersion.
            writer.Write(creationTime);
            writer.Write(installerVersion);

            // BinaryWriter length-prefixes each string and throws ArgumentNullException on a null
            // one, so every string property must be set before writing.
            writer.Write(FormatFileSystem);
            writer.Write(IsJpegFound);
            writer.Write(IsCameraDetected);
            writer.Write(IsFirmwareSupported);
            writer.Write(CameraModel);
            writer.Write(FirmwareRevision);
            writer.Write(PSmodVersion);
            // Stores only the card id's Value; ReadFrom rebuilds the CardId from that string.
            writer.Write(CardId.Value);
        }

        public static RegistryFile ReadFrom(BinaryReader reader)
        {
            var registryFile = new RegistryFile();
            
            // Starts from a fresh instance, then overwrites the constructor's timestamp and
            // version with the stored ones.
            registryFile.fileFormatVersion = reader.ReadByte();
            registryFile.creationTime = reader.ReadDateTime();
            registryFile.installerVersion = reader.ReadVersion();

            registryFile.FormatFileSystem = reader.ReadString();
            registryFile.IsJpegFound = reader.ReadBoolean();
            registryFile.IsCameraDetected = reader.ReadBoolean();
            registryFile.IsFirmwareSupported = reader.ReadBoolean();
            registryFile.CameraModel = reader.ReadString();
            registryFile.FirmwareRevision = reader.ReadString();
            registryFile.PSmodVersion = reader.ReadString();
            registryFile.CardId = new CardId(reader.ReadString());
            
            return registryFile;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact type match, so a derived type never equals a RegistryFile.
            if (obj.GetType() != typeof(RegistryFile)) return false;

            return Equals((RegistryFile)obj);
        }

        public bool Equals(RegistryFile other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            // Calls Equals on the other record's members, so its string properties, version and
            // card id must be non-null.
            return other.fileFormatVersion == fileFormatVersion &&
                   other.creationTime.Equals(creationTime) &&
                   other.installerVersion.Equals(installerVersion) &&
                   other.FormatFileSystem.Equals(FormatFileSystem) &&
                   other.IsJpegFound.Equals(IsJpegFound) &&
                   other.IsCameraDetected.Equals(IsCameraDetected) &&
                   other.IsFirmwareSupported.Equals(IsFirmwareSupported) &&
                   other.CameraModel.Equals(CameraModel) &&
                   other.FirmwareRevision.Equals(FirmwareRevision) &&
                   other.PSmodVersion.Equals(PSmodVersion) &&
                   other.CardId.Equals(CardId);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-xor wrap on overflow rather than throw in a checked
            // build; each step folds in one more field with the factor 397.
            unchecked
            {
                int result = fileFormatVersion.GetHashCode();
                
                result = (result * 397) ^ creationTime.GetHashCode();
                result = (result * 397) ^ installerVersion.GetHashCode();

                result = (result * 397) ^ FormatFileSystem.GetHashCode();
                result = (result * 397) ^ IsJpegFound.GetHashCode();
                result = (result * 397) ^ IsCameraDetected.GetHashCode();
                result = (result * 397) ^ IsFirmwareSupported.GetHashCode();
                result = (result * 397) ^ CameraModel.GetHashCode();
                result = (result * 397) ^ FirmwareRevision.GetHashCode();
                result = (result * 397) ^ PSmodVersion.GetHashCode();
                result = (result * 397) ^ CardId.GetHashCode();
                return result;
            }
        }
    }
}
