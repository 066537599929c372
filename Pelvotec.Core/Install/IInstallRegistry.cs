namespace Pelvotec.Core.Install;

using Pelvotec.Core.Referrals;

/// <summary>
/// The registry surface install/uninstall needs beyond the scheme's three calls.
/// </summary>
public interface IInstallRegistry : ISchemeRegistry
{
    /// <summary>
    /// Registry calls for install and uninstall on top of the URL scheme ones.
    /// </summary>
    string? ReadString(string keyPath, string name);
    void WriteNumber(string keyPath, string name, int value);
    /// <summary>Missing value is success.</summary>
    void DeleteValue(string keyPath, string name);
}
