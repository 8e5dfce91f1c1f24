/*
 * Analyzes a memory card and prepares it for the PSm files. AnalizeCard resets the results, checks
 * the drive is ready, and reads camera model and firmware from the newest JPEG's EXIF data. It
 * then classifies the card size; picks the firmware bundle, any partition size, the file system,
 * the cluster size and the boot-sector mark offset; and finally reads whether the mark is set and
 * whether other camera files exist. The order matters because each step reads properties set by
 * earlier ones: the firmware choice uses the size class, the file system fixes the mark offset,
 * and the mark check reads that offset. Afterwards callers act on the results through FormatDrive,
 * the Upload methods, SetPSmodBootable and the success-file methods, and OverrideCameraModel
 * supplies a model when none was detected. Static switches on Program (forced FAT16, cluster size,
 * skipping format) change these choices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CardSetup.Properties;
using CardSetup.UI;
using CardSetup.Utils;
using Ionic.Zip;
using NLog;

namespace CardSetup
{
    public class Formatter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        // Sizes
        private const long Mb = 1024 * 1024;                        // 1048576
        private const long Gb = 1024 * 1024 * 1024;                 // 1073741824
        private const long MinVolumeSize = 16 * Mb;                 // 16777216
        private const long MaxFat16Size = 4L * Gb;                  // 4294967296
        private const long DriveSize2Gb = 2L * Gb;                  // 2147483648
        private const long DriveSize32Gb = 32L * Gb;                // 34359738368
        /// <summary>
        /// 2147483649 bytes, the first size past the FAT-only rule in GetFormatFileSystem, so a
        /// card of exactly 2 GiB still gets FAT.
        /// </summary>
        private const long Fat32StartDriveSize = DriveSize2Gb + 1;

        // BOOTDISK offsets in boot sector
        public const int BootableMarkOffsetFAT16 = 64;
        /// <summary>
        /// Byte positions in the boot sector where the "BOOTDISK" mark is read and written;
        /// GetBootableMarkOffset picks one by file system.
        /// </summary>
        public const int BootableMarkOffsetFAT32 = 480;

        private const string Bootdisk = "BOOTDISK";

        /// <summary>
        /// Volume label that FormatDrive checks after formatting to decide whether to create
        /// ver.req.
        /// </summary>
        public const string CanonDc = "CANON_DC";
        public const string ReqFileName = "ver.req";

        private readonly IDriveInfo driveInfo;
        private readonly Future<IExifTool> exifTool;
        private readonly IFirmwareManager firmwareManager;
        private readonly IZipExtractor extractor;

        /// <summary>
        /// Offset used by the mark reader and writer. It starts at 0 and is set by
        /// GetBootableMarkOffset, or by AnalizeFirmware when FAT is forced, so it only holds a
        /// chosen offset after analysis.
        /// </summary>
        internal int PSmodBootableMarkOffset = 0;
        private readonly SuccessFile successFile;

        /// <summary>
        /// Re-raised from the zip extractor's progress events during the Upload methods, so a UI
        /// can follow extraction.
        /// </summary>
        public event EventHandler<ExtractProgressEventArgs> ExtractProgress;

        /// <summary>
        /// A process-wide slot for a shared instance; nothing in this class sets it.
        /// </summary>
        public static Formatter Current
        {
            get;
            set;
        }

        public SizeCheckResult DriveSizeCheckResult
        {
            get;
            private set;
        }

        /// <summary>
        /// Size in MB of a new partition to create before formatting, or null to keep the current
        /// layout; set only by AnalizeFirmware.
        /// </summary>
        public int? VolumeSize
        {
            get;
            private set;
        }

        public bool CreateVolume
        {
            // True whenever AnalizeFirmware chose a size, which makes FormatDrive repartition
            // before it formats.
            get { return VolumeSize != null; }
        }

        public string FormatFileSystem
        {
            get;
            private set;
        }

        /// <summary>
        /// Unlike the other results this has a public setter, so callers can replace the analyzed
        /// value; the next analysis overwrites it again.
        /// </summary>
        public string FormatClusterSize
        {
            get;
            set;
        }

        public string CameraModel
        {
            get;
            private set;
        }

        public string FirmwareRevision
        {
            get;
            private set;
        }

        public bool IsFirmwareSupported
        {
            get; 
            private set;
        }

        public bool IsPSmodBootable
        {
            get;
            private set;
        }

        public bool DriveHasExtraFiles
        {
            get;
            private set;
        }

        public IDriveInfo DriveInfo
        {
            get { return driveInfo; }
        }

        public bool IsJpegFound
        {
            get;
            private set;
        }

        public bool IsCameraDetected
        {
            get;
            private set;
        }

        public string BundleName
        {
            get;
            private set;
        }

        public CardId CardId
        {
            get;
            private set;
        }

        public bool IsCameraOverridden
        {
            get;
            private set;
        }

        public IEnumerable<Firmware> Firmwares
        { 
            get
            {
                return firmwareManager.Firmwares;
            }
        }

        public bool IsCardWriteable
        {
            get { return driveInfo.IsWritable; }
        }

        /// <summary>
        /// All three dependencies are required. The extractor is created here and its progress is
        /// relayed through OnExtractProgress for the life of the instance, and the FAT32 and 32K
        /// defaults match the values ResetResults restores.
        /// </summary>
        public Formatter(IDriveInfo driveInfo, Future<IExifTool> exifTool, IFirmwareManager firmwareManager)
        {
            Guard.ArgumentNotNull(driveInfo, "driveInfo");
            Guard.ArgumentNotNull(exifTool, "exifTool");
            Guard.ArgumentNotNull(firmwareManager, "firmwareManager");

            this.driveInfo = driveInfo;
            this.exifTool = exifTool;
            this.firmwareManager = firmwareManager;
            extractor = new ZipExtrator();
            extractor.ExtractProgress += OnExtractProgress;

            FormatFileSystem = "FAT32";
            FormatClusterSize = "32K";

            successFile = new SuccessFile(driveInfo);
        }

        /// <summary>
        /// Steps run in a fixed order because each reads what earlier ones set. Any exception is
        /// logged and rethrown with throw;, which keeps the original stack trace, and the results
        /// may be left partly filled.
        /// </summary>
        public void AnalizeCard()
        {
            logger.Info("Card analizing started");

            try
            {
                // Clears the previous camera, firmware and format results so analysing another
                // card does not inherit them.
                ResetResults();
                CheckDriveIsReadyAndWritable();
                GetCameraRevision();
                CheckDriveSize();
                CheckSectorSize();
                ApplyFirmwareAndDriveInfo();
                GetIsPSmodBootalbe();
                GetDriveHasExtraFiles();
                
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                throw;
            }

            logger.Info("Card analizing completed");
        }

        /// <summary>
        /// Shared by AnalizeCard and OverrideCameraModel; the file system must be chosen before the
        /// cluster size and mark offset, which both branch on it.
        /// </summary>
        private void ApplyFirmwareAndDriveInfo()
        {
            AnalizeFirmware();
            GetFormatFileSystem();
            GetFormatClusterSize();
            GetBootableMarkOffset();
        }

        private void GetIsPSmodBootalbe()
        {
            // Looks for the "BOOTDISK" text at the offset picked for the chosen file system.
            var readerWriter = new BootSectorReaderWriter(driveInfo, PSmodBootableMarkOffset, Bootdisk);

            IsPSmodBootable = readerWriter.IsValueExists();

            logger.Info("PS module bootable: {0}", IsPSmodBootable);
        }

        public void SetPSmodBootable()
        {
            logger.Info("Setting PS module bootable");

            // An ApplicationException from the write becomes CantSetDriveAsBootable; any other
            // exception passes through unchanged.
            var readerWriter = new BootSectorReaderWriter(driveInfo, PSmodBootableMarkOffset, Bootdisk);

            try
            {
                readerWriter.WriteValue();
            }
            catch (ApplicationException)
            {
                logger.Error("Set PS module bootable failed");

                throw Exceptions.CantSetDriveAsBootable(driveInfo.Name);
            }

            logger.Info("Set PS module bootable completed successfully");
        }

        public void SetScriptMarkInBootSector()
        {
            // Places the "SCRIPT" text at the fixed boot-sector offset 0x1F0, whatever the file
            // system.
            var readerWriter = new BootSectorReaderWriter(driveInfo, 0x1F0, "SCRIPT");

            try
            {
                readerWriter.WriteValue();
            }
            catch (ApplicationException)
            {
                throw Exceptions.CantWriteScriptMark(driveInfo.Name);
            }
        }

        /// <summary>
        /// Bands on TotalSize in bytes: below 16 MiB is NotEnoughSize, below 4 GiB Normal, below 32
        /// GiB Large, and anything larger ExtraLarge. Example: an 8 GB card of 8589934592 bytes
        /// fails the first two tests and lands in Large.
        /// </summary>
        private void CheckDriveSize()
        {
            if (driveInfo.TotalSize < MinVolumeSize)
            {
                DriveSizeCheckResult = SizeCheckResult.NotEnoughSize;
                logger.Warn("Drive size is too low : {0}", driveInfo.TotalSize);
                return;
            }

            if (driveInfo.TotalSize < MaxFat16Size)
            {
                DriveSizeCheckResult = SizeCheckResult.Normal;
                logger.Info("Drive size is normal : {0}", driveInfo.TotalSize);
                return;
            }

            if (driveInfo.TotalSize < DriveSize32Gb)
            {
                DriveSizeCheckResult = SizeCheckResult.Large;
                logger.Warn("Drive size is large : {0}", driveInfo.TotalSize);
                return;
            }

            DriveSizeCheckResult = SizeCheckResult.ExtraLarge;
            logger.Warn("Drive size is extra large : {0}", driveInfo.TotalSize);
        }

        private void CheckSectorSize()
        {
            logger.Info("Drive sector size is: {0}", driveInfo.SectorSize);            
        }

        private void GetFormatFileSystem()
        {
            // With unsupported firmware the earlier value stays: FAT32 after ResetResults, or the
            // last choice when called again from OverrideCameraModel.
            if(!IsFirmwareSupported)
                return;
            
            // The --size2fat16 switch forces FAT whatever the card size.
            if (Program.Fat16Volume2Gb)
            { 
	            FormatFileSystem = "FAT";
                return;
            }

            // Cards up to exactly 2 GiB always get FAT.
            if(driveInfo.TotalSize < Fat32StartDriveSize)
            {
                FormatFileSystem = "FAT";
                return;
            }

            // Between 2 GiB and 4 GiB the firmware manager decides; for example, a 3 GB card uses
            // FAT only if UseFat16For4GbVolume returns true. The test uses the card's total size,
            // not any VolumeSize chosen for repartitioning.
            if(driveInfo.TotalSize < MaxFat16Size && firmwareManager.UseFat16For4GbVolume(CameraModel, FirmwareRevision))
            {
                FormatFileSystem = "FAT";
                return;
            }

            FormatFileSystem = "FAT32";
        }

        private void GetFormatClusterSize()
        {
            if(!IsFirmwareSupported)
                return;

            if (string.IsNullOrWhiteSpace(Program.ClusterSize))
            {
                // Without --cluster-size, FAT gets an empty size and FAT32 gets 32K; a given value
                // is used as is for either file system.
                FormatClusterSize = FormatFileSystem == "FAT" ? "" : "32K";
            }
            else
            {
                FormatClusterSize = Program.ClusterSize;
            }
        }

        private void GetBootableMarkOffset()
        {
            // Only "FAT" and "FAT32" are ever assigned to FormatFileSystem in this class, so one
            // case always applies.
            switch (FormatFileSystem)
            {
                case "FAT":
                    PSmodBootableMarkOffset = BootableMarkOffsetFAT16;
                    break;
                case "FAT32":
                    PSmodBootableMarkOffset = BootableMarkOffsetFAT32;
                    break;
            }
        }

        private void GetCameraRevision()
        {          
            // FindJpeg sets IsJpegFound, so it must run before the check below.
            var jpegName = FindJpeg();

            if (!IsJpegFound)
            {
                logger.Warn("No JPEG found");
                
                return;
            }

            // Parses once, then reads both values from that parse.
            exifTool.Value.Parse(jpegName);

            CameraModel = exifTool.Value.CameraModel;
            FirmwareRevision = exifTool.Value.FirmwareRevision;
            // Detection needs both model and revision to be non-empty.
            IsCameraDetected = !string.IsNullOrEmpty(CameraModel) && !string.IsNullOrEmpty(FirmwareRevision);

            if (!IsCameraDetected)
            {
                logger.Warn("Camera model is not detected");
                
                return;
            }

            logger.Info("Camera detected: model={0}, revision={1}", CameraModel, FirmwareRevision);
        }

        private void ResetResults()
        {
            CardId = CardSetup.CardId.Empty;
            IsJpegFound = false;
            IsCameraOverridden = false;
            IsCameraDetected = false;
            CameraModel = string.Empty;
            FirmwareRevision = string.Empty;
            IsFirmwareSupported = false;
            DriveHasExtraFiles = false;
            BundleName = string.Empty;
            VolumeSize = null;
            FormatFileSystem = "FAT32";
            FormatClusterSize = "32K";
        }

        private string FindJpeg()
        {
            var jpegName = string.Empty;
            var files = driveInfo.GetFiles("*.jpg", SearchOption.AllDirectories);

            if (files.Length > 0)
            {
                // Sorts ascending by creation time, then by lowercased name in ordinal order, so
                // Last is the newest file. Example: a.jpg and B.jpg created at the same moment
                // compare as "a.jpg" and "b.jpg", so B.jpg is chosen.
                Array.Sort(files, (info1, info2) =>
                                      {
                                          var result = info1.CreationTime.CompareTo(info2.CreationTime);
                                          if (result == 0)
                                          {
                                              result = string.CompareOrdinal(info1.Name.ToLowerInvariant(), info2.Name.ToLowerInvariant());
                                          }

                                          return result;
                                      });
                jpegName = files.Last().FullName;
                IsJpegFound = true;
            }

            return jpegName;
        }

        private void AnalizeFirmware()
        {
            // A camera chosen by hand before leaves no bundle or volume size behind.
            BundleName = string.Empty;
            VolumeSize = null;
            // Uses CameraModel and FirmwareRevision, which are empty strings if no camera was
            // detected; the size class from CheckDriveSize must already be set.
            IsFirmwareSupported = firmwareManager.IsFirmwareSupported(CameraModel, FirmwareRevision);

            if (IsFirmwareSupported)
            {
                BundleName = firmwareManager.GetBundleName(CameraModel, FirmwareRevision);
                logger.Info("Firmware is supported. Bundle name: {0}", BundleName);

                if (Program.Fat16Volume2Gb)
                {
                    // 2047 MB fits below the 2 GB limit; a card no bigger keeps its volume. The offset
                    // is set here as well, since the forced FAT choice also maps to the FAT16 offset.
                    if (driveInfo.TotalSize > 2047 * Mb)
                        VolumeSize = 2047;
                    PSmodBootableMarkOffset = BootableMarkOffsetFAT16;
                    logger.Info("Firmware doesn't support large volumes. Will create normal one.");
                    
                    return;
                }

                // Cards of 4 GiB or more whose firmware lacks large-volume support get a 4095 MB
                // partition, just under 4 GiB.
                if ((DriveSizeCheckResult == SizeCheckResult.Large || DriveSizeCheckResult == SizeCheckResult.ExtraLarge) 
                    && !firmwareManager.SupportsLargeVolume(CameraModel, FirmwareRevision))
                {
                    VolumeSize = 4095;
                    logger.Info("Firmware doesn't support large volumes. Will create normal one.");

                    return;
                }

                // Supported firmware on a card of 32 GiB or more gets a 32767 MB partition; Normal
                // and Large cards reaching this point keep their layout, with VolumeSize null.
                if (DriveSizeCheckResult == SizeCheckResult.ExtraLarge)
                {
                    VolumeSize = 32767;
                    logger.Info("Drive size is extra large. Will create 32Gb volume.");

                    return;
                }
            }
            else
            {
                logger.Warn("Firmware is not supported");
            }       
        }

        private void GetDriveHasExtraFiles()
        {
            var jpegs = driveInfo.GetFiles("*.jpg", SearchOption.AllDirectories);
            // The single JPEG used for camera detection is expected; more than one counts as extra
            // content.
            DriveHasExtraFiles = jpegs.Length > 1;

            if (!DriveHasExtraFiles)
            {
                var masks = new[] {"*.crw", "*.avi", "*.raw"};
                // Any stops at the first mask that finds a file.
                DriveHasExtraFiles = masks.Any(mask => driveInfo.GetFiles(mask, SearchOption.AllDirectories).Length > 0);
            }

            logger.Info("Drive has extra files: {0}", DriveHasExtraFiles);
        }

        /// <summary>
        /// The label is read before repartitioning and formatting so the new file system keeps it,
        /// and the volume is created before formatting so the format applies to it. With --noFormat
        /// both steps are skipped, but the label check below still runs.
        /// </summary>
        public void FormatDrive()
        {
            if (!Program.NoFormat)
            {
                var volumeLabel = driveInfo.VolumeLabel;

                if (CreateVolume)
                {
                    var volumeCreator = new VolumeCreator(driveInfo);
                    volumeCreator.CreateVolume(VolumeSize.Value);
                }

                var formatter = new DriveFormatter(driveInfo, FormatFileSystem, volumeLabel, FormatClusterSize);
                formatter.FormatDrive();
            }
            else
            {
                logger.Info("Drive formatting is skipped");
            }

            // Checks the label after any format; when it equals CANON_DC, an empty ver.req is
            // created in the root and its handle closed at once.
            if (driveInfo.VolumeLabel == CanonDc)
            {
                logger.Info("Canon formatted drive detected. Writing ver.req file");

                File.Create(Path.Combine(driveInfo.RootDirectoryPath, ReqFileName)).Close();
            }
        }

        public void UploadCommon()
        {
            logger.Info("Writing PSm common files...");

            extractor.Extract(Resources.PSm_common, driveInfo.RootDirectoryPath);

            logger.Info("Writing PSm common files done");
        }

        public void UploadBundle()
        {
            // A null bundle stops the upload with an exception naming the bundle, and nothing is
            // extracted.
            var bundle = firmwareManager.ReadBundleData(CameraModel, FirmwareRevision);
            
            if (bundle == null)
            {
                var message = string.Format("Cann't read bundle data: {0}", firmwareManager.GetBundleName(CameraModel, FirmwareRevision));
                logger.Error(message);
                throw new Exception(message);                
            }

            logger.Info("Writing bundle files...");

            extractor.Extract(bundle, driveInfo.RootDirectoryPath);

            logger.Info("Writing bunlde files done");
        }

        private void OnExtractProgress(object sender, ExtractProgressEventArgs e)
        {
            // Relays the extractor's event with the extractor still as sender; FireSafe does
            // nothing when no handler is attached.
            ExtractProgress.FireSafe(sender, e);
        }

        public void UploadRegistryFile()
        {
            logger.Info("Writing registry file");

            // Snapshots the current analysis results; the bundle name is stored as the PSm
            // version.
            var registryFile = new RegistryFile
                                         {
                                             CardId = CardId,
                                             FormatFileSystem = FormatFileSystem,
                                             IsJpegFound = IsJpegFound,
                                             IsCameraDetected = IsCameraDetected,
                                             IsFirmwareSupported = IsFirmwareSupported,
                                             CameraModel = CameraModel,
                                             FirmwareRevision = FirmwareRevision,
                                             PSmodVersion = BundleName
                                         };

            // FileMode.Create replaces any existing config.dat, and strings are written as UTF-8.
            using (Stream stream = new FileStream(driveInfo.GetPathOnDrive("PSm", "config.dat"), FileMode.Create))
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8))
                {
                    registryFile.WriteTo(writer);
                    stream.Flush();
                    stream.Close();
                }
            }

            logger.Info("Writing registry file done");
        }

        private void CheckDriveIsReadyAndWritable()
        {
            // Only readiness stops the analysis; a read-only drive is just logged, and
            // IsCardWriteable reports it.
            if(!driveInfo.IsReady)
                throw Exceptions.DriveIsNotReady(driveInfo.Name);

            logger.Info("Drive is writable: {0}", driveInfo.IsWritable);
        }

        public void OverrideCameraModel(string model, string revision)
        {
            // An override is refused once EXIF detection succeeded, so detected values cannot be
            // replaced.
            if (IsCameraDetected)
            {
                logger.Warn("Camera model override when camera is detected");

                throw Exceptions.CameraModelOverrideWhenCameraIsDetected();
            }

            logger.Warn("Camera model override : model={0}, revision={1}", model, revision);
            
            CameraModel = model;
            FirmwareRevision = revision;
            IsCameraOverridden = true;

            // Re-runs the firmware and file-system choice for the given model, using the size
            // check from the last analysis, then reads the mark at the offset chosen for it.
            ApplyFirmwareAndDriveInfo();
            GetIsPSmodBootalbe();
        }

        public string GetWarning()
        {
            return firmwareManager.GetWarning(CameraModel, FirmwareRevision);
        }

        public void UploadDumper()
        {
            extractor.Extract(Resources.DumperFiles, driveInfo.RootDirectoryPath);
        }

        /// <summary>
        /// This and the next two methods delegate to the SuccessFile built in the constructor for
        /// the same drive.
        /// </summary>
        public bool IsSuccessFileExists()
        {
            return successFile.Exists();
        }

        public void DeleteSuccessFile()
        {
            successFile.Delete();
        }

        public void CreateSuccessFile()
        {
            successFile.Create();
        }
    }
}
