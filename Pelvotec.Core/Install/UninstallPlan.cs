using Pelvotec.Core.Storage;
using Pelvotec.Core.Updates;

namespace Pelvotec.Core.Install;

/// <summary>
/// What one identity's uninstall removes: its start-menu shortcut and its
/// install folder, and nothing of the user's data folder beside them.
/// </summary>
/// <remarks>
/// This decides what is removed; removing it is what Run does with the
/// plan. Everything is derived from what an identity already is, so one
/// identity's uninstall cannot reach another's install folder, data folder or
/// start-menu shortcut.
/// </remarks>
public sealed class UninstallPlan
{
    private UninstallPlan(AppIdentity identity, string localAppData, string installRoot,
        string shortcut, string userData)
    {
        Identity = identity;
        LocalAppData = localAppData;
        InstallRoot = installRoot;
        Shortcut = shortcut;
        UserData = userData;
    }

    public AppIdentity Identity { get; }
    public string LocalAppData { get; }
    public string InstallRoot { get; }

    /// <summary>The copy of this setup left in the folder, for the next one to run.</summary>
    public string KeptSetup => Path.Combine(InstallRoot, "PelvotecSetup.exe");

    /// <summary>The app's file, at the place its shortcut points to.</summary>
    public string AppExe => Path.Combine(InstallRoot, "app", "Pelvotec.exe");
    public string Shortcut { get; }

    /// <summary>
    /// The user's data folder. An uninstall never reaches in.
    /// </summary>
    public string UserData { get; }

    /// <summary>Folders the uninstall removes.</summary>
    public IReadOnlyList<string> Folders => [InstallRoot];

    /// <summary>Files the uninstall removes.</summary>
    public IReadOnlyList<string> Files => [Shortcut];

    /// <summary>The plan for one identity, from the user's local app data and start-menu programs folders.</summary>
    public static UninstallPlan For(AppIdentity identity, string localAppData,
        string programsFolder)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if (string.IsNullOrEmpty(localAppData) || !Path.IsPathFullyQualified(localAppData)
            || string.IsNullOrEmpty(programsFolder) || !Path.IsPathFullyQualified(programsFolder))
        {
            throw new ArgumentException("The user's folders must be full paths.");
        }

        // Full paths are taken once here, so every later comparison works on the same normalised
        // form.
        string root = Path.GetFullPath(InstalledCopy.RootFor(identity, localAppData));
        string programs = Path.GetFullPath(programsFolder);
        var plan = new UninstallPlan(identity,
            Path.GetFullPath(localAppData),
            root,
            Path.GetFullPath(StartMenu.ShortcutPath(identity, programs)),
            Path.GetFullPath(UserStorage.Folder(localAppData)));

        // Anything that walks outside these folders is a bug in this class,
        // never a state the remover has to survive.
        if (!IsInside(root, Path.GetFullPath(Path.Combine(localAppData, "Programs")))
            || !IsInside(plan.Shortcut, programs)
            || !plan.LeavesUserData())
        {
            throw new ArgumentException("The uninstall would reach outside this identity's own folder.");
        }

        return plan;
    }

    /// <summary>
    /// True when removing these exact folders and files leaves the user's
    /// data folder untouched: none of them is inside it or above it.
    /// </summary>
    public bool LeavesUserData()
        => Folders.Concat(Files)
            .All(path => !IsSameOrInside(path, UserData) && !IsSameOrInside(UserData, path));

    /// <summary>True when path is the app's own file.</summary>
    public bool IsTheApp(string path)
        => !string.IsNullOrEmpty(path) && Path.IsPathFullyQualified(path)
            && string.Equals(Path.GetFullPath(path), AppExe, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when path is folder itself or anything in it.</summary>
    /// <remarks>Case-insensitive like the rest of this machine's paths.</remarks>
    public static bool IsSameOrInside(string path, string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentException.ThrowIfNullOrEmpty(folder);

        string inside = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        string container = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        return string.Equals(inside, container, StringComparison.OrdinalIgnoreCase)
            || inside.StartsWith(container + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when path is strictly under folder.</summary>
    public static bool IsInside(string path, string folder)
        => IsSameOrInside(path, folder)
            && !string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)),
                StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first folder from the local app data folder down to the install
    /// folder that is a link or a reparse point; null when there is none.
    /// </summary>
    public string? LinkOnTheWay()
    {
        string top = Path.TrimEndingDirectorySeparator(LocalAppData);
        // Walks one level at a time from local app data down, so a link at any level, not just the
        // last, is found.
        foreach (string part in Path.GetRelativePath(top, InstallRoot)
            .Split(Path.DirectorySeparatorChar))
        {
            top = Path.Combine(top, part);
            var info = new DirectoryInfo(top);
            // LinkTarget catches a link whose target is gone, where Exists would be false.
            if (info.LinkTarget is not null
                || (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            {
                return top;
            }
        }

        return null;
    }
}
