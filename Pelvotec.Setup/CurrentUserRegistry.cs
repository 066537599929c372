/*
 * Wraps the current user's registry hive behind the install and scheme registry interfaces,
 * opening and disposing a key for each read, write or delete. Reads return null when the key or
 * value is missing; writes create the key path as needed.
 */
using Pelvotec.Core.Install;
using Pelvotec.Core.Referrals;
using Microsoft.Win32;

namespace Pelvotec.Setup;

/// <summary>The per-user registry that setup writes one entry at a time.</summary>
internal sealed class CurrentUserRegistry : IInstallRegistry, ISchemeRegistry {
    /// <inheritdoc />
    public string? ReadDefault(string keyPath) {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyPath);

        // Passing null reads the key's default value, and a default that is not a string also
        // yields null.
        return key?.GetValue(null) as string;
    }

    /// <inheritdoc />
    public string? ReadString(string keyPath, string name) {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyPath);

        return key?.GetValue(name) as string;
    }

    /// <inheritdoc />
    public void Write(string keyPath, string name, string value) {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath, true);

        // Stored as a registry string value.
        key.SetValue(name, value, RegistryValueKind.String);
    }

    /// <inheritdoc />
    public void WriteNumber(string keyPath, string name, int value) {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath, true);

        // Stored as a 32-bit DWORD.
        key.SetValue(name, value, RegistryValueKind.DWord);
    }

    /// <inheritdoc />
    public void DeleteValue(string keyPath, string name) {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyPath, true);

        // A missing key skips the delete, and false keeps a missing value from throwing.
        key?.DeleteValue(name, false);
    }

    /// <inheritdoc />
    public void DeleteTree(string keyPath) {
        // False makes a missing tree a no-op rather than an error.
        Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
    }
}
