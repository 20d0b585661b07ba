using System.Globalization;
using NexusM.Models;

namespace NexusM.Services;

/// <summary>
/// Loads NexusM.conf (INI style: [Section], Key = Value, lines starting with # or ; are comments)
/// from the program's folder into AppConfig. Sections and keys match AppConfig's property names;
/// unknown ones are ignored and missing ones keep their defaults.
/// </summary>
public class ConfigService
{
    public AppConfig Config { get; } = new();

    public ConfigService(string? path = null)
    {
        path ??= Path.Combine(AppContext.BaseDirectory, "NexusM.conf");
        if (!File.Exists(path)) return;

        object? section = null;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is '#' or ';') continue;
            if (line[0] == '[')
            {
                section = typeof(AppConfig).GetProperty(line.Trim('[', ']').Trim())?.GetValue(Config);
                continue;
            }
            var eq = line.IndexOf('=');
            var prop = eq > 0 ? section?.GetType().GetProperty(line[..eq].Trim()) : null;
            prop?.SetValue(section, Convert.ChangeType(line[(eq + 1)..].Trim(), prop.PropertyType, CultureInfo.InvariantCulture));
        }
    }
}
