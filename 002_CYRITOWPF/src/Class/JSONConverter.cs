using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NORNEZO.Authorization;
using NORNEZO.Class.Extension;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.Parameter;
using Xceed.Wpf.Toolkit;

namespace NORNEZO.Class;

/// <summary>
/// The parameter-set library: the sets kept in the JSON file <c>Settings.NastawConfFile</c>
/// (<see cref="PresetLibraryStore"/>; the file is copied to <c>Settings.BackupFolder</c> before each rewrite).
/// Failures of the file surface as <see cref="PresetLibraryException"/>.
/// </summary>
public static class JSONConverter
{
    public enum NASTAW_ITEM
    {
        UPDATED,
        REMOVED
    }

    /// <summary>Raised after a set was added or edited (UPDATED, the new set) or removed (REMOVED).</summary>
    public static event Action<NASTAW_ITEM, NastawConf> NastawListChanged;

    /// <summary>
    /// One lock for every read and every read-modify-write of the file. Two edits in this process
    /// cannot overwrite each other's changes.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// A new store on each use, so changed file and backup settings apply from the next call.
    /// </summary>
    private static PresetLibraryStore Store =>
        new(PropertiesInterface.GetNastawConfFile(), PropertiesInterface.GetBackupFolder());

    /// <summary>All sets in file order; empty when the file does not exist yet.</summary>
    public static List<NastawConf> GetList()
    {
        lock (Sync)
            return Store.Read().Content ?? new List<NastawConf>();
    }

    /// <summary>The set named <paramref name="name"/>, or null.</summary>
    public static NastawConf GetNastaw(string name)
        => GetList().FirstOrDefault(conf => conf.nameNastaw == name);

    public static bool NastawExists(string name) => GetNastaw(name) != null;

    /// <summary>
    /// Whether the current access mode may edit <paramref name="conf"/>: Full mode, or Lite mode for a
    /// device type with a parameter access profile (Lite edits only the parameters the profile shows).
    /// </summary>
    public static bool NastawEditable(NastawConf conf)
        => conf != null
           && Static.Authenticate.HasCapability(AppCapability.EditParameterSets)
           && (Static.IsFullMode || AccessPolicy.HasParameterAccessProfile(conf.deviceType));

    /// <summary>
    /// The name must be non-blank and unused. lastModified is stamped before the set is appended
    /// and written.
    /// </summary>
    public static void Add(NastawConf conf)
    {
        lock (Sync)
        {
            var store = Store;
            var list = store.Read().Content ?? new List<NastawConf>();
            RequireFreeName(list, conf.nameNastaw);
            conf.lastModified = NastawConf.Timestamp();
            list.Add(conf);
            store.Write(list);
        }

        // Raised outside the lock, so a handler does not hold up other readers and writers.
        NastawListChanged?.Invoke(NASTAW_ITEM.UPDATED, conf);
    }

    /// <summary>
    /// Replaces the set <paramref name="oldName"/> with <paramref name="conf"/> (which may carry a new name).
    /// Values of the stored set that <paramref name="conf"/> lacks (parameters hidden in Lite mode) are kept
    /// when the device type is unchanged.
    /// </summary>
    public static void Edit(string oldName, NastawConf conf)
    {
        lock (Sync)
        {
            var store = Store;
            var list = store.Read().Content ?? new List<NastawConf>();
            // Names match exactly, case included.
            int index = list.FindIndex(item => item.nameNastaw == oldName);
            if (index < 0)
                throw new PresetLibraryException(LocalizationService.Format("PresetLibrary_SetNotFoundFormat", oldName));
            // Keeping the same name skips the check, which would otherwise find the set itself.
            if (conf.nameNastaw != oldName)
                RequireFreeName(list, conf.nameNastaw);

            var stored = list[index];
            // Values carry over only within one device type. Another type's codes would not belong
            // to the edited set.
            if (stored.deviceType == conf.deviceType)
                KeepStoredValues(stored, conf);
            conf.lastModified = NastawConf.Timestamp();
            list[index] = conf;
            store.Write(list);
        }

        NastawListChanged?.Invoke(NASTAW_ITEM.UPDATED, conf);
    }

    /// <summary>Removes the set <paramref name="name"/>; nothing happens when there is none.</summary>
    public static void Remove(string name)
    {
        NastawConf removed;
        lock (Sync)
        {
            var store = Store;
            var list = store.Read().Content ?? new List<NastawConf>();
            int index = list.FindIndex(item => item.nameNastaw == name);
            // A missing name writes nothing and raises no event.
            if (index < 0)
                return;

            removed = list[index];
            list.RemoveAt(index);
            store.Write(list);
        }

        NastawListChanged?.Invoke(NASTAW_ITEM.REMOVED, removed);
    }

    private static void RequireFreeName(List<NastawConf> list, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new PresetLibraryException(LocalizationService.GetString("ParameterSet_NameRequired"));
        // An exact, case-sensitive match, so names that differ only by case are both allowed.
        if (list.Any(item => item.nameNastaw == name))
            throw new PresetLibraryException(LocalizationService.GetString("ParameterSet_NameExists"));
    }

    /// <summary>
    /// Adds the stored codes the edited set lacks. Codes present in both keep the edited value. An
    /// added code also takes its stored decimal mode, but only when the edited set has a modes map.
    /// </summary>
    private static void KeepStoredValues(NastawConf stored, NastawConf edited)
    {
        if (stored.dataNastaw == null)
            return;

        edited.dataNastaw ??= new Dictionary<string, decimal>();
        var storedModes = SensorOffsetResolution.GetModes(stored);
        foreach (var (code, value) in stored.dataNastaw)
        {
            if (edited.dataNastaw.TryAdd(code, value)
                && edited.sensorOffsetDecimalModes != null
                && storedModes.TryGetValue(code, out bool useDecimals))
            {
                edited.sensorOffsetDecimalModes[code] = useDecimals;
            }
        }
    }

    /// <summary>
    /// One parameter set: its name, device type and feature, and the values by parameter code.
    /// </summary>
    public class NastawConf
    {
        /// <summary>
        /// Features combine bitwise, so NONE must stay 0.
        /// </summary>
        [Flags]
        public enum DeviceFeature
        {
            NONE = 0,
            REJESTRATOR = 1
        }

        /// <summary>A property, as the set list shows it through DisplayMemberPath.</summary>
        public string nameNastaw { get; set; } = "";
        public EDeviceType deviceType;
        public DeviceFeature deviceFeature = DeviceFeature.NONE;
        public Dictionary<string, decimal> dataNastaw = new();
        /// <summary>Time of the last save, invariant culture.</summary>
        public string lastModified = Timestamp();
        /// <summary>1: written before sensor-offset modes were stored; see <see cref="SensorOffsetResolution"/>.</summary>
        public int schemaVersion = 1;
        /// <summary>Per sensor-offset code (A1..A3): whether the value has one decimal.</summary>
        public Dictionary<string, bool> sensorOffsetDecimalModes;

        /// <summary>
        /// Leaves schemaVersion at 1, the version from before sensor-offset modes were stored. The
        /// other constructor sets the current version.
        /// </summary>
        public NastawConf()
        {
        }

        /// <summary>
        /// A set made from the parameter controls: each control's code (<see cref="DecNumericExtension.GetVariableCode"/>)
        /// with its value (0 for a control without a value, so that every control is in the set and loading it back
        /// fills every control). The sensor-offset modes follow the controls' format.
        /// </summary>
        public NastawConf(string name, IEnumerable<DecimalUpDown> numerics, EDeviceType deviceType, DeviceFeature deviceFeature)
        {
            nameNastaw = name;
            this.deviceType = deviceType;
            this.deviceFeature = deviceFeature;
            schemaVersion = SensorOffsetResolution.CurrentPresetSchemaVersion;

            var decimalOffsets = new HashSet<string>(StringComparer.Ordinal);
            foreach (var numeric in numerics)
            {
                string code = numeric.GetVariableCode();
                dataNastaw[code] = numeric.Value ?? 0m;
                // An F1 control marks its code as decimal. Only the sensor-offset codes make it
                // into the map below.
                if (numeric.FormatString == DecNumericExtension.FormatString.FLOAT)
                    decimalOffsets.Add(code);
            }

            // A model without sensor-offset support gets an empty map, not null. A supported model
            // gets every offset code, false when no F1 control had it.
            sensorOffsetDecimalModes = SensorOffsetResolution.SupportsModel(deviceType)
                ? SensorOffsetResolution.Codes.ToDictionary(code => code, decimalOffsets.Contains)
                : new Dictionary<string, bool>();
        }

        /// <summary>Whether <paramref name="other"/> is the same library set (same name).</summary>
        public bool SimilarTo(NastawConf other)
            => other != null && string.Equals(nameNastaw, other.nameNastaw, StringComparison.Ordinal);

        /// <summary>
        /// Local time as yyyy-MM-dd HH:mm:ss in invariant culture, so the text does not change with
        /// the UI culture.
        /// </summary>
        internal static string Timestamp()
            => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }
}
