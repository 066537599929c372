/*
 * Tests uninstall and registration against an in-memory registry and a temp folder tree.
 * Uninstaller.Run removes the install root, the shortcut and every registry value written for the
 * identity, but keeps user data. It refuses when a symbolic link lies on the path, the app will
 * not stop, or another setup holds the lock. Other tests check FolderRemoval with links, read-only
 * files and a kept file, the apps entry and link scheme written in Windows path form, and the
 * arguments SelfCleanup hands to cmd.
 */
using Pelvotec.Core;
using Pelvotec.Core.Install;
using Pelvotec.Core.Referrals;

namespace Pelvotec.Tests;

/// <summary>The registry as keys of values; "" names a key's default value.</summary>
internal sealed class FakeRegistry : IInstallRegistry
{
    /// <summary>
    /// Strings and numbers share one map, so tests can count every value and check a value's kind.
    /// </summary>
    public readonly Dictionary<(string Key, string Name), object> Values = [];

    public string? ReadDefault(string keyPath) => ReadString(keyPath, "");
    /// <summary>
    /// The as cast gives null both for a missing value and for a number.
    /// </summary>
    public string? ReadString(string keyPath, string name) => Values.GetValueOrDefault((keyPath, name)) as string;
    public void Write(string keyPath, string name, string value) => Values[(keyPath, name)] = value;
    public void WriteNumber(string keyPath, string name, int value) => Values[(keyPath, name)] = value;
    public void DeleteValue(string keyPath, string name) => Values.Remove((keyPath, name));

    public void DeleteTree(string keyPath)
    {
        // The backslash suffix keeps a sibling key such as A\BC when A\B goes. ToList copies the
        // keys first, because removing while enumerating the dictionary throws.
        foreach (var key in Values.Keys.Where(k => k.Key == keyPath || k.Key.StartsWith(keyPath + @"\")).ToList())
            Values.Remove(key);
    }
}

public sealed class InstallTests : TempFolder
{
    /// <summary>
    /// The start-at-login key; its entry is named after the identity's InstallFolder.
    /// </summary>
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

    (UninstallPlan Plan, FakeRegistry Registry, UninstallSteps Steps, List<string> Log) Installed()
    {
        var plan = UninstallPlan.For(AppIdentity.Test, Path.Combine(Temp, "local"), Path.Combine(Temp, "programs"));
        // Creates each file the plan names, so the tests can check which ones a run removes and
        // which it keeps.
        Directory.CreateDirectory(Path.GetDirectoryName(plan.AppExe)!);
        File.WriteAllText(plan.AppExe, "app");
        File.WriteAllText(plan.KeptSetup, "setup");
        Directory.CreateDirectory(plan.UserData);
        File.WriteAllText(Path.Combine(plan.UserData, "settings"), "mine");
        Directory.CreateDirectory(Path.GetDirectoryName(plan.Shortcut)!);
        File.WriteAllText(plan.Shortcut, "link");
        Directory.CreateDirectory(Path.Combine(Temp, "scratch"));

        // The values as Windows writes them, the root joined to the app's Windows-form path.
        var command = "\"" + plan.InstallRoot + @"\app\Pelvotec.exe""";
        // Five values in all; the refusal test expects all five to remain.
        var registry = new FakeRegistry();
        registry.Write(Run, "Pelvotec Test", command);
        registry.Write(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "Pelvotec Test", "on");
        registry.Write(LinkScheme.CommandKeyPath(AppIdentity.Test), "", command + @" --link ""%1""");
        registry.Write(LinkScheme.KeyPath(AppIdentity.Test), "URL Protocol", "");
        registry.Write(UninstallEntry.KeyPath(AppIdentity.Test), "UninstallString", "x");

        var log = new List<string>();
        // Every check passes here. The second argument logs "released", which the first test
        // expects as the last entry, and the resolver maps only the plan's shortcut to its app.
        var steps = new UninstallSteps(_ => true, () => log.Add("released"), () => true, () => true,
            shortcut => shortcut == plan.Shortcut ? plan.AppExe : null, registry, plan.KeptSetup,
            Path.Combine(Temp, "scratch"), _ => { }, log.Add);
        return (plan, registry, steps, log);
    }

    [Fact]
    public void UninstallerRemovesTheInstallAndItsRegistrationButNotTheUsersData()
    {
        var (plan, registry, steps, log) = Installed();

        var report = Uninstaller.Run(plan, steps);

        Assert.Equal(UninstallOutcome.Removed, report.Outcome);
        Assert.False(Directory.Exists(plan.InstallRoot));
        Assert.False(File.Exists(plan.Shortcut));
        Assert.Empty(registry.Values);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(plan.UserData, "settings")));
        // The running setup was moved out, for the cleanup after exit.
        Assert.Equal("setup", File.ReadAllText(report.LeftoverFile!));
        // The leftover setup sits alone in its folder, the pair that SelfCleanup is handed after
        // exit.
        Assert.Equal(Path.GetDirectoryName(report.LeftoverFile), report.LeftoverFolder);
        Assert.Equal("released", log[^1]);
    }

    [Fact]
    public void UninstallerStopsAtALinkOnTheWayAndWhileSomethingRuns()
    {
        var (plan, registry, steps, _) = Installed();
        var programs = Path.GetDirectoryName(plan.InstallRoot)!;
        // Programs becomes a symbolic link to the moved folder, so the install root's path runs
        // through a link.
        Directory.Move(programs, programs + ".real");
        Directory.CreateSymbolicLink(programs, programs + ".real");

        Assert.Equal(UninstallOutcome.LinkOnTheWay, Uninstaller.Run(plan, steps).Outcome);
        // The link is still in place, yet these runs report StillRunning and AnotherSetupRunning,
        // so those two outcomes take precedence over LinkOnTheWay.
        Assert.Equal(UninstallOutcome.StillRunning, Uninstaller.Run(plan, steps with { StopApp = () => false }).Outcome);
        Assert.Equal(UninstallOutcome.AnotherSetupRunning, Uninstaller.Run(plan, steps with { TryTakeSetupLock = _ => false }).Outcome);

        // None of the three refused runs removed anything.
        Assert.True(File.Exists(plan.AppExe));
        Assert.True(File.Exists(plan.KeptSetup));
        Assert.True(File.Exists(plan.Shortcut));
        Assert.Equal(5, registry.Values.Count);
    }

    [Fact]
    public void FolderRemovalTakesLinksAsLinksAndLeavesTheKeptFile()
    {
        var outside = Directory.CreateDirectory(Path.Combine(Temp, "outside")).FullName;
        File.WriteAllText(Path.Combine(outside, "theirs"), "x");
        var folder = Path.Combine(Temp, "install");
        Directory.CreateDirectory(Path.Combine(folder, "app", "sub"));
        File.WriteAllText(Path.Combine(folder, "app", "sub", "file"), "x");
        File.SetAttributes(Path.Combine(folder, "app", "sub", "file"), FileAttributes.ReadOnly);
        // The link points outside the folder, so following it would delete theirs.
        Directory.CreateSymbolicLink(Path.Combine(folder, "app", "link"), outside);
        var keep = Path.Combine(folder, "PelvotecSetup.exe");
        File.WriteAllText(keep, "setup");

        // Removes everything but keep, including the read-only file, and takes the link away
        // without entering outside.
        FolderRemoval.Delete(folder, keep);

        Assert.Equal([keep], Directory.EnumerateFileSystemEntries(folder));
        Assert.True(File.Exists(Path.Combine(outside, "theirs")));

        FolderRemoval.Delete(folder);
        Assert.False(Directory.Exists(folder));
        // A second delete of a folder that is gone does not throw.
        FolderRemoval.Delete(folder);
    }

    [Fact]
    public void AppsEntryAndLinkSchemeAreWrittenWithWindowsPathsAndRemovedOnlyByTheirOwnInstall()
    {
        // A Windows-form root even off Windows; registration only writes strings and needs no such
        // folder on disk.
        const string root = @"C:\Users\u\AppData\Local\Programs\Pelvotec Test";
        var registry = new FakeRegistry();

        // The trailing backslash is dropped: the UninstallString below has a single backslash
        // before PelvotecSetup.exe.
        UninstallEntry.Write(registry, AppIdentity.Test, root + @"\", new Version(1, 2, 3, 4));
        LinkScheme.Register(registry, AppIdentity.Test, root + @"\app\Pelvotec.exe");

        var entry = UninstallEntry.KeyPath(AppIdentity.Test);
        Assert.Equal(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppIdentity.Test.AppId, entry);
        Assert.Equal("\"" + root + @"\PelvotecSetup.exe"" --uninstall", registry.ReadString(entry, "UninstallString"));
        Assert.Equal(root + @"\app\Pelvotec.exe,0", registry.ReadString(entry, "DisplayIcon"));
        Assert.Equal("1.2.3.4", registry.ReadString(entry, "DisplayVersion"));
        // NoModify is stored as a number, not a string.
        Assert.Equal(1, registry.Values[(entry, "NoModify")]);
        Assert.True(UninstallEntry.Exists(registry, AppIdentity.Test));
        Assert.Equal("\"" + root + @"\app\Pelvotec.exe"" --link ""%1""",
            registry.ReadDefault(@"Software\Classes\pelvotec-test\shell\open\command"));
        Assert.Equal("URL:Pelvotec Test", registry.ReadDefault(@"Software\Classes\pelvotec-test"));

        // A root a command line cannot carry writes nothing.
        Assert.Throws<ArgumentException>(() => UninstallEntry.Write(registry, AppIdentity.Release, @"C:\a""b", new Version(1, 0, 0, 0)));
        Assert.Throws<ArgumentException>(() => LinkScheme.Register(registry, AppIdentity.Release, "/home/u/Pelvotec.exe"));
        // Twelve is the count after the Test writes alone, so the two throwing calls wrote
        // nothing.
        Assert.Equal(12, registry.Values.Count);

        // A root that only extends this one with more text is not this install's, so nothing is
        // removed.
        Assert.False(LinkScheme.Unregister(registry, AppIdentity.Test, root + " Other"));
        Assert.True(LinkScheme.Unregister(registry, AppIdentity.Test, root));
        Assert.Null(registry.ReadDefault(@"Software\Classes\pelvotec-test"));
    }

    [Fact]
    public void SelfCleanupHandsOnlyAPlainFileDirectlyInItsFolderToCmd()
    {
        // A ping to the loopback waits before the delete; the file and the folder are each quoted.
        Assert.Equal(@"/d /v:off /c ""ping -n 3 127.0.0.1 >nul & del /f /q ""C:\T\x\PelvotecSetup.exe"" & rmdir ""C:\T\x""""",
            SelfCleanup.CmdArguments(@"C:\T\x\PelvotecSetup.exe", @"C:\T\x"));
        // Null for a file in a subfolder, an ampersand in the path, a .. part and a path not in
        // Windows form.
        Assert.Null(SelfCleanup.CmdArguments(@"C:\T\x\y\PelvotecSetup.exe", @"C:\T\x"));
        Assert.Null(SelfCleanup.CmdArguments(@"C:\T\x&y\PelvotecSetup.exe", @"C:\T\x&y"));
        Assert.Null(SelfCleanup.CmdArguments(@"C:\T\..\PelvotecSetup.exe", @"C:\T\.."));
        Assert.Null(SelfCleanup.CmdArguments("/tmp/x/PelvotecSetup.exe", "/tmp/x"));
    }
}
