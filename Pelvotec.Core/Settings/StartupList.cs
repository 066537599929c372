namespace Pelvotec.Core.Settings;

/// <summary>
/// Logic for the start-with-Windows list.
/// </summary>
public static class StartupList
{
    /// <summary>
    /// The entry's name in the start-with-Windows list.
    /// </summary>
    /// <remarks>
    /// The installed folder's name.
    /// </remarks>
    public static string EntryName(AppIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // Reusing the install folder name keeps release and test startup entries apart.
        return identity.InstallFolder;
    }
}
