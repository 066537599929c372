using System.IO.Compression;
using Pelvotec.Core.Install;

namespace Pelvotec.Core.Updates;

/// <summary>
/// One identity's install root: the app folder and the setup kept beside it. A package is a zip
/// laid out like the root: its entries under app/ are the app folder, and its entry
/// PelvotecSetup.exe is the kept setup. The app's version is the text file app/version.txt.
/// </summary>
public sealed class AppInstaller
{
    const string SetupEntry = "PelvotecSetup.exe";

    public AppInstaller(string root)
    {
        ArgumentException.ThrowIfNullOrEmpty(root);
        Root = root;
    }

    public string Root { get; }

    public string AppFolder => Path.Combine(Root, "app");

    /// <summary>The file the shortcut, the apps entry's icon and the start all name.</summary>
    public string AppExe => Path.Combine(AppFolder, "Pelvotec.exe");

    /// <summary>Why the last install could not put its setup in place of the kept one; null when it did.</summary>
    public string? KeptSetupProblem { get; private set; }

    string KeptSetup => Path.Combine(Root, SetupEntry);
    string Staging => AppFolder + ".staging";
    string Old => AppFolder + ".old";

    /// <summary>The installed app's version; null when it is missing, unreadable or malformed.</summary>
    public Version? InstalledVersion() => VersionIn(AppFolder);

    /// <summary>
    /// Extracts the package's app into a staging folder and switches it in by renames. On an
    /// error what is installed stays as it was. IO errors propagate.
    /// </summary>
    public InstallError? Install(VerifiedPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        KeptSetupProblem = null;
        FolderRemoval.Delete(Staging);

        using var zip = new ZipArchive(package.File, ZipArchiveMode.Read, leaveOpen: true);
        var error = Stage(zip, out var setup);
        if (error is null && !File.Exists(Path.Combine(Staging, "Pelvotec.exe"))) error = InstallError.MissingApp;
        if (error is null && VersionIn(Staging) != package.Release.Version) error = InstallError.PackageDoesNotMatchFeed;
        if (error is not null)
        {
            FolderRemoval.Delete(Staging);
            return error;
        }

        // The installed app goes aside, the staged one takes its place, then the old one goes.
        // RecoverInterruptedSwitch settles a switch cut short between the two renames.
        FolderRemoval.Delete(Old);
        if (Directory.Exists(AppFolder)) Directory.Move(AppFolder, Old);
        Directory.Move(Staging, AppFolder);
        FolderRemoval.Delete(Old);

        KeptSetupProblem = ReplaceKeptSetup(setup);
        return null;
    }

    /// <summary>
    /// Settles a switch cut short: with the app folder missing and the old one aside, the old one
    /// goes back; leftover staging and old folders are removed. IO errors propagate.
    /// </summary>
    public void RecoverInterruptedSwitch()
    {
        if (!Directory.Exists(AppFolder) && Directory.Exists(Old)) Directory.Move(Old, AppFolder);
        FolderRemoval.Delete(Staging);
        FolderRemoval.Delete(Old);
    }

    /// <summary>Extracts app/ into staging; any entry of another kind, or one that would land
    /// outside the root, is UnsafeEntry.</summary>
    InstallError? Stage(ZipArchive zip, out ZipArchiveEntry? setup)
    {
        setup = null;
        Directory.CreateDirectory(Staging);
        foreach (var entry in zip.Entries)
        {
            var parts = entry.FullName.Split('/', '\\');
            // A rooted name has an empty first part, and a drive has a colon.
            if (entry.FullName.Contains(':') || parts.Contains("..")) return InstallError.UnsafeEntry;
            if (entry.FullName == SetupEntry)
            {
                setup = entry;
                continue;
            }
            if (parts.Length < 2 || parts[0] != "app") return InstallError.UnsafeEntry;

            var target = Path.Combine([Staging, .. parts[1..]]);
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Keeps on Linux the file permissions the package gives, so the app can start.
            entry.ExtractToFile(target);
        }
        return null;
    }

    string? ReplaceKeptSetup(ZipArchiveEntry? setup)
    {
        if (setup is null) return "none in the package";
        var staged = KeptSetup + ".new";
        try
        {
            // Written beside it and moved over it, so a held kept setup stays whole.
            setup.ExtractToFile(staged, overwrite: true);
            File.Move(staged, KeptSetup, overwrite: true);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "held: " + e.GetType().Name;
        }
    }

    static Version? VersionIn(string folder)
    {
        try
        {
            return AppVersion.TryParse(File.ReadAllText(Path.Combine(folder, "version.txt")).Trim());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
