// Small working replacement for the BepInEx mod loader's settings file: "[Section]" and
// "Key = Value" lines, read when the file exists and written back with every bound setting so
// that a user can edit it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly string path;
    private readonly Dictionary<(string Section, string Key), string> fileValues = new();
    private readonly List<(string Section, string Lines)> bound = new();

    public ConfigFile(string path)
    {
        this.path = path;
        if (!File.Exists(path))
            return;

        string section = "";
        foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
        {
            if (line.StartsWith('[') && line.EndsWith(']'))
                section = line[1..^1].Trim();
            else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value])
                fileValues[(section, key.Trim())] = value.Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    // The file's value, else the default, kept inside the description's range when it has one.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        object value = fileValues.TryGetValue((section, key), out var text)
            ? Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
            : defaultValue;
        var entry = new ConfigEntry<T>((T)(description.AcceptableValues?.Clamp(value) ?? value));

        string comment = description.Description == "" ? "" : "## " + description.Description + "\n";
        bound.Add((section, comment + key + " = " + Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, string.Join("\n", bound.GroupBy(b => b.Section)
            .Select(s => $"[{s.Key}]\n" + string.Join("\n", s.Select(b => b.Lines)) + "\n")));
        return entry;
    }
}

public class ConfigEntry<T>
{
    public ConfigEntry(T value) => Value = value;

    /// <summary>
    /// Read-only in this stub; in BepInEx, Value also has a setter that clamps and stores a new
    /// value.
    /// </summary>
    public T Value { get; }
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    private readonly T minValue;
    private readonly T maxValue;

    /// <summary>
    /// The bounds are not checked here; the BepInEx range throws when minValue is not below
    /// maxValue.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue)
    {
        this.minValue = minValue;
        this.maxValue = maxValue;
    }

    public override object Clamp(object value) =>
        minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
}
