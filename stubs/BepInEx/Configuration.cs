// Stand-in for BepInEx.Configuration, used only to build and run this repo here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>
/// BepInEx throws for a null section or key, and for one with surrounding whitespace or characters
/// such as '=', '[' or a line break. This stub checks nothing, and only Bind rejects empty or blank
/// names.
/// </summary>
public sealed class ConfigDefinition
{
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public string Section { get; }
    public string Key { get; }
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    { Description = description ?? throw new ArgumentNullException(nameof(description)); AcceptableValues = acceptableValues; }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
    public Type ValueType { get; }
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

// Keeps values within MinValue..MaxValue.
public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (minValue == null || maxValue == null || minValue.CompareTo(maxValue) > 0) throw new ArgumentException("Need minValue <= maxValue.");
        MinValue = minValue; MaxValue = maxValue;
    }
    public T MinValue { get; }
    public T MaxValue { get; }
    public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigText.Write(MinValue) + " to " + ConfigText.Write(MaxValue);
}

public abstract class ConfigEntryBase
{
    private protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
    { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? new ConfigDescription(""); }
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }
    public string GetSerializedValue() => ConfigText.Write(BoxedValue);
    // Text that does not parse leaves the value as it is; nothing is saved.
    public void SetSerializedValue(string value) { if (ConfigText.TryRead(value, SettingType, out var parsed)) Load(parsed); }
    private protected object Clamp(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
    internal abstract bool Load(object value);
}

/// <summary>
/// This stub has no SettingChanged event, whereas BepInEx raises one on the entry and on its
/// ConfigFile whenever Value actually changes.
/// </summary>
public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T value;
    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description) { value = (T)Clamp(defaultValue); }
    // Kept in range by the description's AcceptableValues; a change saves the file.
    public T Value { get => value; set { if (Load(value)) ConfigFile.Changed(); } }
    public override object BoxedValue { get => Value; set => Value = (T)value; }
    internal override bool Load(object next)
    {
        var v = (T)Clamp(next);
        if (EqualityComparer<T>.Default.Equals(v, value)) return false;
        value = v; return true;
    }
}

// A .cfg text file: "[Section]", "## description", "# Setting type / Default value / Acceptable ..." comments and
// "Key = value" lines; values are read and written with the invariant culture.
public class ConfigFile
{
    readonly List<ConfigEntryBase> entries = new();
    readonly Dictionary<(string, string), string> unbound = new();
    public ConfigFile(string configPath, bool saveOnInit)
    { ConfigFilePath = Path.GetFullPath(configPath); if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save(); }
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description ?? ""));
    // Takes the file's value when there is one that parses, else the default; then saves the file.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Section and key must not be empty.");
        if (!ConfigText.Supported(typeof(T))) throw new ArgumentException(typeof(T) + " is not supported by the config system.");
        if (configDescription?.AcceptableValues is { } range && range.ValueType != typeof(T)) throw new ArgumentException("AcceptableValues is for " + range.ValueType + ".");
        var existing = Find(section, key);
        if (existing != null) return existing as ConfigEntry<T> ?? throw new InvalidOperationException(section + "." + key + " is bound as " + existing.SettingType + ".");
        var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
        if (unbound.Remove((section, key), out var text)) entry.SetSerializedValue(text);
        entries.Add(entry);
        Changed();
        return entry;
    }
    ConfigEntryBase Find(string section, string key) => entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);

    // Re-reads the file and updates each bound entry found in it; throws (e.g. IOException) when the file cannot be read.
    public void Reload()
    {
        string section = "";
        var lines = File.ReadAllLines(ConfigFilePath);
        unbound.Clear();
        foreach (var raw in lines)
        {
            var line = raw.Trim(); int eq = line.IndexOf('=');
            if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
            else if (!line.StartsWith("#") && eq > 0)
            {
                string key = line[..eq].Trim(), value = line[(eq + 1)..].Trim();
                if (Find(section, key) is { } entry) entry.SetSerializedValue(value); else unbound[(section, key)] = value;
            }
        }
    }

    public void Save()
    {
        var text = new StringBuilder();
        foreach (var section in entries.Select(e => e.Definition.Section).Concat(unbound.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
        {
            text.Append('[').Append(section).Append("]\n\n");
            foreach (var e in entries.Where(e => e.Definition.Section == section))
            {
                foreach (var line in e.Description.Description.Split('\n')) if (line.Trim().Length > 0) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                text.Append("# Setting type: ").Append(e.SettingType.Name).Append("\n# Default value: ").Append(ConfigText.Write(e.DefaultValue)).Append('\n');
                if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                else if (e.SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                text.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
            }
            foreach (var pair in unbound.Where(p => p.Key.Item1 == section)) text.Append(pair.Key.Item2).Append(" = ").Append(pair.Value).Append("\n\n");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }
    internal void Changed() { if (SaveOnConfigSet) Save(); }
}

static class ConfigText
{
    /// <summary>
    /// Only strings, enums and primitive types pass, so Bind here rejects decimal, which the
    /// BepInEx converter accepts.
    /// </summary>
    internal static bool Supported(Type t) => t == typeof(string) || t.IsEnum || t.IsPrimitive;
    internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
    /// <summary>
    /// Text that fails to parse is dropped silently here, whereas BepInEx logs a warning that the
    /// value will be ignored.
    /// </summary>
    internal static bool TryRead(string text, Type type, out object value)
    {
        value = null;
        try
        {
            if (type.IsEnum) return Enum.TryParse(type, text, true, out value) && (type.IsDefined(typeof(FlagsAttribute), false) || Enum.IsDefined(type, value));
            value = type == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException) { return false; }
    }
}
