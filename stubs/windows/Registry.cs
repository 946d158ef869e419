// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey) off Windows: the
// keys of HKEY_CURRENT_USER, kept in one file of this user's, "Windows stand-ins/registry.json" in
// the local application data folder. String and byte[] values; a key that doesn't exist opens as
// null. Only what WindowsPlatform calls.
using System.Text.Json;

namespace Microsoft.Win32;

internal static class Registry
{
    public static RegistryKey CurrentUser { get; } = new("", writable: true);
}

internal sealed class RegistryKey(string path, bool writable) : IDisposable
{
    static string File => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Windows stand-ins", "registry.json");

    /// <summary>Every key by its path, each holding its values as "sz:" text or "binary:" base64.</summary>
    static Dictionary<string, Dictionary<string, string>> Keys()
    {
        var keys = System.IO.File.Exists(File)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(System.IO.File.ReadAllText(File))!
            : [];
        return new(keys.Select(key => KeyValuePair.Create(key.Key,
            new Dictionary<string, string>(key.Value, StringComparer.OrdinalIgnoreCase))), StringComparer.OrdinalIgnoreCase);
    }

    static void Save(Dictionary<string, Dictionary<string, string>> keys)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllText(File, JsonSerializer.Serialize(keys));
    }

    string Sub(string name) => path.Length == 0 ? name : path + "\\" + name;

    public RegistryKey? OpenSubKey(string name, bool writable = false)
        => Keys().ContainsKey(Sub(name)) ? new RegistryKey(Sub(name), writable) : null;

    public RegistryKey CreateSubKey(string name)
    {
        var keys = Keys();
        if (keys.TryAdd(Sub(name), []))
        {
            Save(keys);
        }

        return new RegistryKey(Sub(name), writable: true);
    }

    public object? GetValue(string name)
    {
        if (!Keys().TryGetValue(path, out var values) || !values.TryGetValue(name, out var value))
        {
            return null;
        }

        return value.StartsWith("binary:") ? Convert.FromBase64String(value["binary:".Length..]) : value["sz:".Length..];
    }

    public void SetValue(string name, object value)
        => Change(values => values[name] = value is byte[] bytes ? "binary:" + Convert.ToBase64String(bytes) : "sz:" + value);

    public void DeleteValue(string name, bool throwOnMissingValue)
        => Change(values =>
        {
            if (!values.Remove(name) && throwOnMissingValue)
            {
                throw new ArgumentException($"No value named {name} exists.");
            }
        });

    void Change(Action<Dictionary<string, string>> change)
    {
        if (!writable)
        {
            throw new UnauthorizedAccessException("Cannot write to the registry key.");
        }

        var keys = Keys();
        change(keys.TryGetValue(path, out var values) ? values : keys[path] = []);
        Save(keys);
    }

    public void Dispose()
    {
    }
}
