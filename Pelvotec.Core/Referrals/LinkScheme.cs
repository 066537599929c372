namespace Pelvotec.Core.Referrals;

/// <summary>
/// One registry value: key path relative to the current user's root, value name, and text.
/// </summary>
public sealed record SchemeValue(string KeyPath, string Name, string Value);

/// <summary>
/// The custom URL scheme's registration under
/// HKEY_CURRENT_USER\Software\Classes. Shape: the key's own default
/// value is the handler's name; "URL Protocol" is declared (empty);
/// the command turns the triggering URL, which Windows passes as %1,
/// into "--link URL" for this app's executable.
/// </summary>
public static class LinkScheme
{
    /// <summary>Where the scheme lives under the Classes root.</summary>
    public static string KeyPath(AppIdentity identity)
        => @"Software\Classes\" + InviteLink.SchemeFor(identity);

    /// <summary>The key whose default value is the command line Windows
    /// runs: product, handoff switch, then the triggering URL as one
    /// argument.</summary>
    public static string CommandKeyPath(AppIdentity identity)
        => KeyPath(identity) + @"\shell\open\command";

    /// <summary>
    /// Example: C:\A\Pelvotec.exe gives "C:\A\Pelvotec.exe" --link "%1".
    /// </summary>
    public static string Command(string appExe)
    {
        CheckExe(appExe);
        return $"\"{appExe}\" --link \"%1\"";
    }

    /// <summary>The exact registration, idempotent to write repeatedly.</summary>
    public static IReadOnlyList<SchemeValue> Values(
        AppIdentity identity, string appExe)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // The path is checked before building any value, so nothing is written for a rejected
        // path.
        CheckExe(appExe);
        string path = KeyPath(identity);
        return
        [
            new SchemeValue(path, "",
                identity == AppIdentity.Release
                ? "URL:Pelvotec"
                : "URL:Pelvotec Test"),
            new SchemeValue(path, "URL Protocol", ""),
            new SchemeValue(path + @"\DefaultIcon", "", "\"" + appExe + "\",0"),
            new SchemeValue(CommandKeyPath(identity), "", Command(appExe)),
        ];
    }

    /// <summary>
    /// Every value is rewritten on each call, so repeated registration converges on the same shape.
    /// </summary>
    public static void Register(
        ISchemeRegistry registry, AppIdentity identity, string appExe)
    {
        ArgumentNullException.ThrowIfNull(registry);
        foreach (SchemeValue v in Values(identity, appExe))
            registry.Write(v.KeyPath, v.Name, v.Value);
    }

    /// <summary>
    /// Removes the scheme only if it still belongs to the installation at
    /// <paramref name="installRoot"/>, so uninstalling cannot break a
    /// different copy's links.
    /// </summary>
    public static bool Unregister(
        ISchemeRegistry registry, AppIdentity identity, string installRoot)
    {
        if (registry == null)
            throw new ArgumentNullException(nameof(registry));
        ArgumentException.ThrowIfNullOrEmpty(installRoot);
        string? owner = registry.ReadDefault(CommandKeyPath(identity));
        // A missing command, or one opening an executable elsewhere, leaves the scheme untouched.
        if (owner == null || !OpensAppUnder(owner, installRoot))
            return false;
        registry.DeleteTree(KeyPath(identity));
        return true;
    }

    /// <summary>True when a scheme command's quoted executable lies under
    /// the given folder.</summary>
    public static bool OpensAppUnder(string command, string folder)
    {
        if (command == null)
            throw new ArgumentNullException(nameof(command));
        ArgumentException.ThrowIfNullOrEmpty(folder);
        // Only a command starting with a quoted path is recognised; a bare path never matches.
        if (!command.StartsWith('"')) return false;
        int close = command.IndexOf('"', 1);
        // close below 2 means an empty quoted path such as "" at the start.
        if (close < 2) return false;
        string exe = command.Substring(1, close - 1);
        // A trailing separator is forced, so C:\App does not match C:\AppOther\x.exe.
        string root = folder.TrimEnd('\\', '/') + @"\";
        return exe.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && !exe.Substring(root.Length)
                .Split('\\', '/')
                .Contains("..");
    }

    static void CheckExe(string appExe)
    {
        ArgumentException.ThrowIfNullOrEmpty(appExe);
        // A quote would end the quoted path early and a percent sign could be expanded by Windows;
        // only drive-rooted paths such as C:\... pass.
        if (appExe.Contains('"') || appExe.Contains('%')
            || appExe.Length <= 2 || appExe[1] != ':' || appExe[2] != '\\')
            throw new ArgumentException(
                "The app's path must be a full Windows path with no quote" +
                " or percent sign.", nameof(appExe));
    }
}
