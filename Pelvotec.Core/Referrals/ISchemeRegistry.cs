namespace Pelvotec.Core.Referrals;

/// <summary>
/// The registry access the named URL protocol needs.
/// </summary>
public interface ISchemeRegistry
{
    /// <summary>Null when the key or the unnamed value is absent.</summary>
    string? ReadDefault(string keyPath);
    /// <summary>
    /// Sets a named string value under the key path.
    /// </summary>
    void Write(string keyPath, string name, string value);
    /// <summary>Missing tree is success.</summary>
    void DeleteTree(string keyPath);
}
