using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace NORNEZO.Storage;

/// <summary>
/// Keeps user-scoped settings in <c>user.config</c> in the user data folder. The file has the layout of the
/// user.config that the default settings provider wrote, so a legacy file can be taken over as it is.
/// </summary>
public sealed class UserDataSettingsProvider : SettingsProvider
{
    internal const string FileName = "user.config";

    public override string ApplicationName { get; set; }

    /// <summary>
    /// ProviderBase.Initialize rejects a null or empty name, so the class name is used instead.
    /// </summary>
    public override void Initialize(string name, NameValueCollection config) =>
        base.Initialize(string.IsNullOrEmpty(name) ? nameof(UserDataSettingsProvider) : name, config);

    /// <summary>
    /// A setting missing from the file keeps no serialized value, so its default applies. A setting
    /// with no value element reads as an empty string.
    /// </summary>
    public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context,
        SettingsPropertyCollection collection)
    {
        XElement group = Group(Load(), context);
        var values = new SettingsPropertyValueCollection();
        foreach (SettingsProperty property in collection)
        {
            var value = new SettingsPropertyValue(property);
            XElement stored = Setting(group, property.Name);
            if (stored is not null)
                value.SerializedValue = (string)stored.Element("value") ?? "";
            // Marked clean so that saving does not write back values that were only read.
            value.IsDirty = false;
            values.Add(value);
        }

        return values;
    }

    public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
    {
        // The whole file is read again and written back. Settings of other groups and unknown
        // elements are kept.
        XDocument document = Load();
        XElement group = Group(document, context);
        foreach (SettingsPropertyValue value in collection)
        {
            // Only values set since loading; an untouched one would be stored empty and lose its default.
            if (!value.IsDirty) continue;
            // Removing the entry before adding keeps one entry per name. When a file already has
            // duplicates, Setting picks the last.
            Setting(group, value.Name)?.Remove();
            group.Add(new XElement("setting", new XAttribute("name", value.Name),
                new XAttribute("serializeAs", value.Property.SerializeAs),
                new XElement("value", value.SerializedValue)));
            value.IsDirty = false;
        }

        string path = UserDataStore.Current.ResolvePath(FileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        document.Save(path);
    }

    private static XDocument Load()
    {
        string path = UserDataStore.Current.ResolvePath(FileName);
        // A missing file starts as an empty configuration root. The file is written only on save.
        return File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("configuration"));
    }

    // configuration/userSettings/<settings class name>, created when missing.
    private static XElement Group(XDocument document, SettingsContext context)
    {
        XElement parent = document.Root!;
        // GroupName is the settings class name that the settings infrastructure puts in the
        // context.
        foreach (string name in new[] { "userSettings", (string)context["GroupName"] })
        {
            XElement child = parent.Element(name);
            if (child is null)
                parent.Add(child = new XElement(name));
            parent = child;
        }

        return parent;
    }

    private static XElement Setting(XElement group, string name) =>
        group.Elements("setting").LastOrDefault(setting => (string)setting.Attribute("name") == name);
}
