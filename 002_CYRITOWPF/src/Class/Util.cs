/*
 * Holds small helpers: hex formatting, a string search with a chosen comparison, read and write
 * checks on a file or folder, and creation of missing directories and files for the configured
 * paths. It also maps device type and feature enums to display names. Failed permission checks
 * throw exceptions with localized messages.
 */
using NORNEZO.Interface;
using System.IO;
using System.IO.Ports;
using System.Text;
using static NORNEZO.Class.JSONConverter.NastawConf;

namespace NORNEZO.Class
{
    static class Util
    {
        /// <summary>
        /// Drops the dashes BitConverter puts between bytes, so {0x0A, 0x1B} becomes "0A1B".
        /// </summary>
        public static string ToHexString(byte[] ba) => BitConverter.ToString(ba).Replace("-", "");
        public static void CheckForFilePermissions(string path)
        {
            // Sprawdzenie uprawnień do pliku
            using (FileStream fs = new FileStream(path, FileMode.Open))
            {
                // The stream is opened with FileMode.Open and the constructor's default read-write
                // access, so a missing file throws FileNotFoundException before the checks below
                // run.
                bool canRead = fs.CanRead;
                bool canWrite = fs.CanWrite;

                if (!canRead)
                {
                    throw new Exception(Localization.LocalizationService.GetString("Validation_FileReadPermissionMissing"));
                }

                if (!canWrite)
                {
                    throw new Exception(Localization.LocalizationService.GetString("Validation_FileWritePermissionMissing"));
                }
            }

        }

        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            // A null source turns the comparison into null >= 0, which is false, so a null source
            // returns false rather than throwing.
            return source?.IndexOf(toCheck, comp) >= 0;
        }

        public static void CheckForFolderPermissions(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    throw new ArgumentException("A folder path is required.", nameof(path));

                var fullPath = Path.GetFullPath(path);
                // Write access is proven by creating a uniquely named probe file with CreateNew,
                // writing one byte and flushing it. DeleteOnClose removes the file when the stream
                // is disposed.
                var probe = Path.Combine(fullPath, $".cyrito-write-test-{Guid.NewGuid():N}.tmp");
                using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 1, FileOptions.DeleteOnClose);
                stream.WriteByte(0);
                stream.Flush();
            }
            catch (Exception ex)
            {
                // Every failure, including a blank path, is rethrown with the localized message
                // and the original exception as the inner exception.
                throw new Exception(Localization.LocalizationService.GetString("Validation_LocationPermissionMissing"), ex);
            }
        }

        public static string Date()
        {
            return DateTime.Now.ToString("dd-MM-yyyy");
        }

        public static void EnsureFileDirExists(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            // Creates only the parent folder of the given file path, not the file itself.
            EnsureDirectoryExists(fileInfo.DirectoryName);
        }

        public static void EnsureFileExists(string fileName)
        {
            EnsureFileDirExists(fileName);
            if (!File.Exists(fileName))
            {
                // CreateText makes an empty file and Close releases its handle at once; an
                // existing file is left as it is.
                File.CreateText(fileName).Close();
            }
        }

        public static void EnsureDirectoryExists(string directoryPath)
        {
            try
            {
                // CreateDirectory also creates any missing parent folders, and the bare rethrow
                // passes any exception on unchanged.
                if (Directory.Exists(directoryPath)) return;
                // Used to create a new directory if not created. Will not throw an exception if directory already exists
                Directory.CreateDirectory(directoryPath);
            }
            catch
            {
                throw;
            }
        }

        public static void InitDirectories()
        {
            // For the settings file only its folder is created; the backup, log and recorder log
            // paths are folders themselves.
            Util.EnsureFileDirExists(PropertiesInterface.GetNastawConfFile());
            Util.EnsureDirectoryExists(PropertiesInterface.GetBackupFolder());
            Util.EnsureDirectoryExists(PropertiesInterface.GetLogFolder());
            Util.EnsureDirectoryExists(PropertiesInterface.GetRecorderLogFolder());
        }


        // Used to handle Firmware enum ids u8 to names.
        public static string GetBoardTypeName(EDeviceType type)
        {
            // MST and MST_5_6 share a branch. Most cases return the enum name, but MST_AKVmini
            // becomes "MST_&_AKVmini", and any unlisted type gives "inna".
            switch (type)
            {
                case EDeviceType.MRT_6:
                    return type.ToString();
                case EDeviceType.MRT_12:
                    return type.ToString();
                case EDeviceType.MRT_MARTA:
                    return type.ToString();
                case EDeviceType.MST:
                case EDeviceType.MST_5_6:
                    return type.ToString();
                case EDeviceType.MST_MARTA:
                    return "MST_MARTA";   
                case EDeviceType.MST_AKVmini:
                    return "MST_&_AKVmini";
                case EDeviceType.AKVmini:
                    return "AKVmini";
                case EDeviceType.MSTX:
                    return "MSTX";
                case EDeviceType.MSTX_MARTA:
                    return "MSTX_MARTA";
                case EDeviceType.NFC:
                    return "NFC";
                default:
                    return "inna";
            }
        }

        public static string GetBoardFeatureName(DeviceFeature feature)
        {
            
            // Only REJESTRATOR gets a localized label; NONE and every other value give an empty
            // string.
            switch (feature)
            {
                case DeviceFeature.NONE:
                    return "";
                case DeviceFeature.REJESTRATOR:
                    return NORNEZO.Localization.LocalizationService.GetString("DeviceFeature_DataLogger");
                default:
                    return "";
            }
        }



    }
}
