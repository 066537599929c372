namespace Pelvotec.Core.Updates;

/// <summary>Where one identity's copy is installed for the current user.</summary>
public static class InstalledCopy
{
    /// <summary>The install root: the identity's folder under local app data's Programs.</summary>
    public static string RootFor(AppIdentity identity, string localAppData)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentException.ThrowIfNullOrEmpty(localAppData);
        return Path.Combine(localAppData, "Programs", identity.InstallFolder);
    }
}
