using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using NORNEZO.Localization;
using static NORNEZO.Class.JSONConverter;

namespace NORNEZO.Class;

/// <summary>
/// The parameter-set library file: a JSON array of sets. Before the file is rewritten it is copied
/// to the backup folder as <c>name_yyyy-MM-dd_HH-mm-ss-fffffff.ext</c>.
/// </summary>
public sealed class PresetLibraryStore
{
    /// <summary>The sets in the file; Content is null when the file does not exist.</summary>
    public sealed record ReadResult(List<NastawConf> Content);

    private readonly string _filePath;
    private readonly string _backupFolder;

    public PresetLibraryStore(string filePath, string backupFolder)
    {
        _filePath = filePath;
        _backupFolder = backupFolder;
    }

    /// <exception cref="PresetLibraryException">The file cannot be read, is not valid JSON, or holds a set without a name or date.</exception>
    public ReadResult Read()
    {
        if (!File.Exists(_filePath))
            return new ReadResult(null);

        try
        {
            // A file that holds JSON null reads as an empty library, not as a missing one.
            var entries = JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(_filePath)) ?? new List<Entry>();
            // ToNastawConf throws JsonSerializationException, a JsonException, so an invalid entry
            // also surfaces as PresetLibraryException.
            return new ReadResult(entries.Select(ToNastawConf).ToList());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new PresetLibraryException(
                LocalizationService.Format("PresetLibrary_ReadFailedFormat", _filePath, ex.Message), ex);
        }
    }

    /// <summary>Copies the current file to the backup folder, then replaces the file with <paramref name="presets"/>.</summary>
    /// <exception cref="PresetLibraryException">The backup or the file cannot be written; the file is then unchanged.</exception>
    public void Write(IEnumerable<NastawConf> presets)
    {
        // Serialized before any file is touched, so a serialization error leaves the file and the
        // backups as they were; that error is not wrapped.
        string json = JsonConvert.SerializeObject(presets.Select(ToEntry).ToList(), Formatting.Indented);
        try
        {
            // GetFullPath comes first, so a bare file name still yields a folder to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath)));
            if (File.Exists(_filePath))
            {
                Directory.CreateDirectory(_backupFolder);
                // Seven fraction digits (100 ns) keep the names of quickly repeated writes apart.
                string backupName = Path.GetFileNameWithoutExtension(_filePath) + "_"
                    + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fffffff", CultureInfo.InvariantCulture)
                    + Path.GetExtension(_filePath);
                // overwrite: false makes a name clash throw instead of replacing an older backup.
                File.Copy(_filePath, Path.Combine(_backupFolder, backupName), overwrite: false);
            }

            // The new content goes to a file beside the target and is then moved over it, so a
            // failed write leaves the old file in place; a leftover .tmp is overwritten by the
            // next write.
            string temporary = _filePath + ".tmp";
            File.WriteAllText(temporary, json);
            File.Move(temporary, _filePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new PresetLibraryException(
                LocalizationService.Format("PresetLibrary_WriteFailedFormat", _filePath, ex.Message), ex);
        }
    }

    private static NastawConf ToNastawConf(Entry entry, int index)
    {
        // An entry needs a non-blank name and a date that parses in the invariant culture. index +
        // 1 numbers entries from 1, so the third entry is reported as 3.
        if (entry == null || string.IsNullOrWhiteSpace(entry.nameNastaw)
            || !DateTime.TryParse(entry.lastModified, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            throw new JsonSerializationException(LocalizationService.Format("PresetLibrary_InvalidEntryFormat", index + 1));
        }

        return new NastawConf
        {
            nameNastaw = entry.nameNastaw,
            deviceType = entry.deviceType,
            deviceFeature = entry.deviceFeature,
            dataNastaw = entry.dataNastaw,
            lastModified = entry.lastModified,
            schemaVersion = entry.schemaVersion,
            sensorOffsetDecimalModes = entry.sensorOffsetDecimalModes
        };
    }

    private static Entry ToEntry(NastawConf conf) => new()
    {
        nameNastaw = conf.nameNastaw,
        deviceType = conf.deviceType,
        deviceFeature = conf.deviceFeature,
        dataNastaw = conf.dataNastaw,
        lastModified = conf.lastModified,
        schemaVersion = conf.schemaVersion,
        sensorOffsetDecimalModes = conf.sensorOffsetDecimalModes
    };

    /// <summary>
    /// The stored form of a <see cref="NastawConf"/> (same field names). NastawConf itself is not handed to the
    /// serializer, whose reflection over its constructors would load the WPF control type of the control-based one.
    /// </summary>
    private sealed class Entry
    {
        public string nameNastaw;
        public EDeviceType deviceType;
        public NastawConf.DeviceFeature deviceFeature;
        public Dictionary<string, decimal> dataNastaw;
        public string lastModified;
        /// <summary>
        /// Stays 1 when the JSON has no schemaVersion.
        /// </summary>
        public int schemaVersion = 1;
        public Dictionary<string, bool> sensorOffsetDecimalModes;
    }
}
