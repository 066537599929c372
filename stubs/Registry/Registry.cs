// Stand-in for the Windows registry (Microsoft.Win32.Registry), compiled into PelvotecSetup only
// when it is built off Windows, where Registry.CurrentUser does not exist. It keeps the current
// user's keys for real in a folder tree: a folder a key, a file a value (its kind on the first
// line, its data after it). The tree lies under PELVOTEC_REGISTRY_DIR, or else
// <LocalAppData>/stub-registry/HKEY_CURRENT_USER. Only the members CurrentUserRegistry calls.

namespace Microsoft.Win32;

public enum RegistryValueKind
{
    String,
    DWord,
}

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new(
        Environment.GetEnvironmentVariable("PELVOTEC_REGISTRY_DIR") is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "stub-registry", "HKEY_CURRENT_USER"));
}

public sealed class RegistryKey : IDisposable
{
    // The file that holds a key's default value.
    const string DefaultValue = "(Default)";

    readonly string _folder;

    internal RegistryKey(string folder) => _folder = folder;

    public RegistryKey? OpenSubKey(string path) => OpenSubKey(path, false);

    public RegistryKey? OpenSubKey(string path, bool writable)
        => Directory.Exists(Sub(path)) ? new RegistryKey(Sub(path)) : null;

    public RegistryKey CreateSubKey(string path, bool writable)
        => new(Directory.CreateDirectory(Sub(path)).FullName);

    public object? GetValue(string? name)
    {
        var file = ValueFile(name);
        if (!File.Exists(file)) return null;
        var lines = File.ReadAllText(file).Split('\n', 2);
        return Enum.Parse<RegistryValueKind>(lines[0]) == RegistryValueKind.DWord ? int.Parse(lines[1]) : lines[1];
    }

    public void SetValue(string? name, object value, RegistryValueKind kind)
        => File.WriteAllText(ValueFile(name), kind + "\n" + value);

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        if (!File.Exists(ValueFile(name)) && throwOnMissingValue) throw new ArgumentException("No such value.", nameof(name));
        File.Delete(ValueFile(name));
    }

    public void DeleteSubKeyTree(string path, bool throwOnMissingSubKey)
    {
        if (Directory.Exists(Sub(path))) Directory.Delete(Sub(path), recursive: true);
        else if (throwOnMissingSubKey) throw new ArgumentException("No such key.", nameof(path));
    }

    public void Dispose()
    {
    }

    string Sub(string path) => Path.Combine([_folder, .. path.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);

    string ValueFile(string? name) => Path.Combine(_folder, string.IsNullOrEmpty(name) ? DefaultValue : name);
}
