// Stand-in for BepInEx's configuration, which can't run here: a plug-in's settings kept in a file
// of sections and "Key = value" lines, read where present and written on each change. Acceptable
// values only describe a setting; nothing is clamped here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly string path;
    private readonly Dictionary<(string, string), string> saved = new();
    private readonly List<ConfigEntryBase> entries = new();

    public ConfigFile(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        var section = "";
        foreach (var line in File.ReadLines(path).Select(line => line.Trim()))
        {
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value]) saved[(section, key.Trim())] = value.Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        // A setting that is bound already is the same entry.
        if (entries.Find(entry => entry.Section == section && entry.Key == key) is ConfigEntry<T> bound) return bound;
        var value = saved.TryGetValue((section, key), out var text)
            ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        var entry = new ConfigEntry<T>(this, section, key, configDescription, value);
        entries.Add(entry);
        Save();
        return entry;
    }

    internal void Save()
    {
        var text = new StringBuilder();
        // Only bound entries are written, so keys in the file that no Bind asked for are lost on
        // save; BepInEx keeps such orphaned entries in the file.
        foreach (var section in entries.GroupBy(entry => entry.Section))
        {
            text.AppendLine($"[{section.Key}]").AppendLine();
            foreach (var entry in section)
            {
                if (entry.Description != null) text.AppendLine("## " + entry.Description.Description);
                if (entry.Description?.AcceptableValues != null) text.AppendLine("# " + entry.Description.AcceptableValues.ToDescriptionString());
                var value = Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
                text.AppendLine($"{entry.Key} = {(entry.BoxedValue is bool ? value.ToLowerInvariant() : value)}").AppendLine();
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text.ToString());
    }
}

public abstract class ConfigEntryBase(string section, string key, ConfigDescription description)
{
    public string Section { get; } = section;
    public string Key { get; } = key;
    public ConfigDescription Description { get; } = description;
    public abstract object BoxedValue { get; }
}

public sealed class ConfigEntry<T>(ConfigFile file, string section, string key, ConfigDescription description, T initialValue)
    : ConfigEntryBase(section, key, description)
{
    private T value = initialValue;

    public T Value
    {
        get => value;
        set
        {
            this.value = value;
            file.Save();
        }
    }

    public override object BoxedValue => value;
}

public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
{
    public string Description { get; } = description;
    public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
}

public abstract class AcceptableValueBase
{
    public abstract string ToDescriptionString();
}

public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase
{
    public override string ToDescriptionString() =>
        string.Format(CultureInfo.InvariantCulture, "Acceptable value range: From {0} to {1}", minValue, maxValue);
}
