namespace Pelvotec.Core.Install;

/// <summary>
/// The Start Menu item: its path and the update write decision.
/// </summary>
public static class StartMenu
{
    /// <summary>
    /// The item pointing at the application.
    /// </summary>
    /// <remarks>
    /// Named after the product's display name.
    /// </remarks>
    public static string ShortcutPath(
        AppIdentity identity, string programsFolder)
    {
        ArgumentException.ThrowIfNullOrEmpty(programsFolder);
        // Release and test get different names, so both items can exist side by side.
        return Path.Combine(
            programsFolder, UninstallEntry.DisplayName(identity) + ".lnk");
    }

    /// <summary>
    /// Whether setup writes the item: always on install, and on update
    /// only when the entry did not exist before.
    /// </summary>
    public static bool ShouldWrite(bool isUpdate, bool entryExisted)
        => !isUpdate || !entryExisted;
}
