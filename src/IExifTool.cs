/*
 * Parse fills CameraModel and FirmwareRevision from one image's metadata.
 */
namespace CardSetup
{
    public interface IExifTool
    {
        string CameraModel { get; }
        string FirmwareRevision { get; }

        void Parse(string path);
    }
}
