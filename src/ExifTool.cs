/*
 * Parse reads all metadata of one image with MetadataExtractor and keeps the model and the
 * firmware version. Each is null when its directory is absent, and each call overwrites the
 * previous result.
 */
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Exif.Makernotes;

namespace CardSetup
{
    /// <summary>
    /// Reads the camera model from IFD0 and the firmware revision from the Canon maker note.
    /// </summary>
    public class ExifTool : IExifTool
    {
        public string CameraModel { get; private set; }
        public string FirmwareRevision { get; private set; }

        public void Parse(string path)
        {
            var directories = ImageMetadataReader.ReadMetadata(path);

            var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
            // Only the first IFD0 directory is used.
            CameraModel = ifd0 == null ? null : ifd0.GetString(ExifDirectoryBase.TagModel);

            var makernote = directories.OfType<CanonMakernoteDirectory>().FirstOrDefault();
            FirmwareRevision = makernote == null ? null : makernote.GetString(CanonMakernoteDirectory.TagCanonFirmwareVersion);
        }
    }
}
