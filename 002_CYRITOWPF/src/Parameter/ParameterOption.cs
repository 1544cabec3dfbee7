/*
 * Normalizes a decimal preset dictionary by moving, dropping and defaulting keys, and exposes a
 * tagged option whose text is localized on each read and can be re-announced to bindings.
 */
using System.ComponentModel;

namespace NORNEZO.Parameter;

internal static class MstxPresetCompatibility
{
    internal static Dictionary<string, decimal> Normalize(IReadOnlyDictionary<string, decimal> source)
    {
        var values = new Dictionary<string, decimal>(source, StringComparer.Ordinal);
        // The value under "C!" is copied to "CI" only when "CI" is absent; "C!" is removed in
        // either case.
        if (!values.ContainsKey("CI") && values.TryGetValue("C!", out var serial)) values["CI"] = serial;
        values.Remove("C!");
        values.Remove("A00");
        values.TryAdd("Et", 0m);
        values.TryAdd("8t", 0m);
        values.TryAdd("8i", 0m);
        values.TryAdd("0A", 0m);
        values.TryAdd("0b", 1m);
        values.TryAdd("rE", 0m);
        // Unlike the TryAdd defaults above, "nt" is forced to zero even when the source supplies
        // it.
        values["nt"] = 0m;
        return values;
    }
}
public class ParameterOption : INotifyPropertyChanged
{
    private string? _content;

    public event PropertyChangedEventHandler? PropertyChanged;
    internal void RefreshLocalization()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Content)));
    }
    public long Tag { get; set; }
    public string? Content
    {
        get { return NORNEZO.Localization.ParameterTextLocalizationService.GetString(_content); }
        set { _content = value; }
    }
}
