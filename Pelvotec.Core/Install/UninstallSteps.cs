using Pelvotec.Core.Referrals;
using Pelvotec.Core.Settings;
using Pelvotec.Core.Updates;

namespace Pelvotec.Core.Install;

/// <summary>
/// The machine being taken apart. Everything is behind a delegate or an
/// interface, so the order of the steps can be checked without a folder being
/// deleted; the setup program and its log pass the real things in.
/// </summary>
/// <param name="TryTakeSetupLock">
/// The same named lock the installer and the updater take.
/// </param>
/// <param name="ReleaseSetupLock">Releases it.</param>
/// <param name="StopOtherSetups">
/// Stops the other setups that are running. Returns whether they are all gone.
/// </param>
/// <param name="StopApp">
/// Stops this identity's app and every process still running out of its
/// install folder. Returns whether there are none left.
/// </param>
/// <param name="ShortcutTarget">Reads the target of a shortcut.</param>
/// <param name="Registry">The machine's registry.</param>
/// <param name="RunningExe">
/// The uninstaller's own file, which may live in the folder it removes; moved
/// out of the way first. Empty when there is none.
/// </param>
/// <param name="TempFolder">Where that file is moved to.</param>
/// <param name="Sleep">Waits before a busy folder is tried again.</param>
/// <param name="Log">Appends one line to the run's log.</param>
public sealed record UninstallSteps(
    Func<TimeSpan, bool> TryTakeSetupLock,
    Action ReleaseSetupLock,
    Func<bool> StopOtherSetups,
    Func<bool> StopApp,
    Func<string, string?> ShortcutTarget,
    IInstallRegistry Registry,
    string? RunningExe,
    string TempFolder,
    Action<TimeSpan> Sleep,
    Action<string> Log);

/// <summary>What an uninstall did.</summary>
/// <param name="Outcome">How it ended.</param>
/// <param name="LeftoverFile">
/// The setup's own file, where it could not be deleted because this program is
/// running out of it; null when that was not what was left.
/// </param>
/// <param name="LeftoverFolder">
/// The cleared folder holding that file; null when there is none.
/// </param>
public sealed record UninstallReport(
    UninstallOutcome Outcome,
    string? LeftoverFile = null,
    string? LeftoverFolder = null);

/// <summary>
/// Takes one install apart.
///
/// The point of no return is the first folder removed: before it, fixing the
/// condition and running setup again is always safe. The shortcut, the login
/// entry, the link scheme and the apps entry are removed only after the
/// install folder has gone.
/// </summary>
public static class Uninstaller
{
    /// <summary>How long a busy folder is left before it is tried again.</summary>
    public static readonly TimeSpan DeleteRetry = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Runs the uninstall.
    ///
    /// Everything before the first folder goes can be run again from the top
    /// without changing anything; the shortcut, the login entry and the
    /// registration that pair with the folders go after it, so a run that
    /// could not delete a folder leaves them for the next run. Missing pieces
    /// are not errors.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The plan reaches the user's data or something above it. Nothing has
    /// been removed.
    /// </exception>
    public static UninstallReport Run(UninstallPlan plan, UninstallSteps steps)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(steps);

        // Checked before the lock or any process is stopped, so a plan that reaches the data
        // folder throws with nothing on the machine changed.
        if (!plan.LeavesUserData())
        {
            throw new InvalidOperationException(
                "An uninstall plan may never reach the user's data folder.");
        }

        // Only a lock actually taken counts; any other answer returns before anything is stopped,
        // and the finally below is never reached, so a lock this run does not hold is never
        // released.
        if (UpdateModeWait.TakeSetupLock(true,
                steps.TryTakeSetupLock) != SetupTurn.Run)
        {
            steps.Log("another setup is still running; nothing removed");
            return new UninstallReport(UninstallOutcome.AnotherSetupRunning);
        }

        // From here on every return passes through the finally, so the lock is released on
        // success, on each early outcome and on an exception.
        try
        {
            // Everything is kept out while the folder is taken apart, so a
            // shortcut still on the machine has nothing to start that would be
            // torn apart underneath.
            if (!StopEverything(steps))
            {
                steps.Log("the app or another setup is still running; nothing removed");
                return new UninstallReport(UninstallOutcome.StillRunning);
            }

            // Checked before the uninstaller's file is moved, so a link found here leaves the
            // install folder exactly as it was.
            if (LinkFound(plan, steps)) return new UninstallReport(UninstallOutcome.LinkOnTheWay);

            (string? moved, string? kept) = MoveRunningSetupOut(plan, steps);

            // LinkOnTheWay from inside the loop can come after an earlier folder went; the moved
            // file is not put back then, because the folder it belongs in may already be gone.
            switch (RemoveFolders(plan, kept, steps))
            {
                case UninstallOutcome.LinkOnTheWay:
                    return new UninstallReport(UninstallOutcome.LinkOnTheWay);
                case UninstallOutcome.FolderNotRemoved:
                    // Only a failed folder puts the file back, so the next run finds the setup at
                    // KeptSetup and starts from the top.
                    PutBack(plan, moved, steps);
                    return new UninstallReport(UninstallOutcome.FolderNotRemoved);
            }

            // The shortcut, the login entry and the registration pair with
            // the folders and go after them.
            Try(steps, "start menu shortcut", () => RemoveShortcut(plan, steps));
            // Each tidying step is wrapped on its own, so one that throws is logged and the rest
            // still run.
            Try(steps, "launch at login", () => RemoveStartupEntry(plan, steps.Registry));
            Try(steps, "link scheme", () =>
                LinkScheme.Unregister(
                    steps.Registry, plan.Identity, plan.InstallRoot));
            Try(steps, "apps entry", () =>
            {
                // The apps entry goes last, so the entry that starts this uninstall stays listed
                // until everything else has been tried.
                steps.Registry.DeleteTree(UninstallEntry.KeyPath(plan.Identity));
                return true;
            });

            // What is left is the uninstaller's own file and the folder that
            // holds it.
            return moved is not null
                ? new UninstallReport(UninstallOutcome.Removed, moved,
                    Path.GetDirectoryName(moved))
                : kept is null
                    ? new UninstallReport(UninstallOutcome.Removed)
                    : new UninstallReport(UninstallOutcome.Removed, kept, plan.InstallRoot);
        }
        finally
        {
            steps.ReleaseSetupLock();
        }
    }

    /// <summary>
    /// Stops the other setups, then the app, then the other setups once more,
    /// since one that was still running may have started the app again.
    /// Reports whether every pass left nothing running.
    /// </summary>
    private static bool StopEverything(UninstallSteps steps)
    {
        // All three calls always run; short-circuiting would skip the second pass over setups
        // whenever the first pass failed.
        bool first = steps.StopOtherSetups();
        bool app = steps.StopApp();
        bool second = steps.StopOtherSetups();
        return first && second && app;
    }

    /// <summary>
    /// Moves the uninstaller's own file out of the install folder, so the
    /// folder can be removed while it runs.
    /// </summary>
    /// <returns>
    /// The file's new place when it was moved; otherwise the file as it stays
    /// in the install folder, for the removal to leave alone.
    /// </returns>
    private static (string? Moved, string? Kept) MoveRunningSetupOut(
        UninstallPlan plan, UninstallSteps steps)
    {
        // A file outside the install folder is never deleted by the removal, so it needs no
        // moving.
        if (string.IsNullOrEmpty(steps.RunningExe)
            || !UninstallPlan.IsInside(steps.RunningExe, plan.InstallRoot))
        {
            return (null, null);
        }

        string name = Path.GetFullPath(steps.RunningExe);
        if (!File.Exists(name)) return (null, null);

        // A fresh folder per run, so two runs, or a left-over folder from an earlier one, never
        // collide on the moved file's name.
        string folder = Path.Combine(steps.TempFolder,
            $"{plan.Identity.AppId}.uninstall-{Guid.NewGuid():N}");
        string file = Path.Combine(folder, "PelvotecSetup.exe");

        try
        {
            Directory.CreateDirectory(folder);
            File.Move(name, file);

            // Gone from the install folder means the folder can close tidily
            // afterwards.
            if (!File.Exists(name)) return (file, null);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            steps.Log("could not move the uninstaller out of the install folder: "
                + caught.GetType().Name);
        }

        // The file stays where it is; whatever was made for the move goes.
        try
        {
            if (File.Exists(file)) File.Delete(file);
            if (Directory.Exists(folder)) Directory.Delete(folder);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            // It will be removed, or not, by a later run like any other.
        }
        // The full path is returned because FolderRemoval compares it with each entry's FullName.
        return (null, name);
    }

    /// <summary>
    /// Removes the folders, tidying nothing else until the answer is final —
    /// so a run stopped on a busy folder leaves the shortcut, the login entry
    /// and the registration in place.
    /// </summary>
    private static UninstallOutcome RemoveFolders(UninstallPlan plan, string? keep,
        UninstallSteps steps)
    {
        foreach (string folder in plan.Folders)
        {
            // Tries run 1 to 5: four waits of DeleteRetry, about four seconds in all, before
            // giving up.
            for (int attempt = 1; ; attempt++)
            {
                // Whatever was still holding the folder is stopped again
                // before the next try.
                if (attempt > 1) StopEverything(steps);

                // Checked again on each try, since a folder above may have been swapped for a link
                // while waiting.
                if (LinkFound(plan, steps)) return UninstallOutcome.LinkOnTheWay;

                steps.Log($"removing the install folder, try {attempt}");
                try
                {
                    // keep is the running file when it could not be moved; the folders that hold
                    // it are left standing.
                    FolderRemoval.Delete(folder, keep);
                    steps.Log("install folder removed");
                    break;
                }
                catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
                {
                    if (attempt >= 5)
                    {
                        steps.Log("install folder not removed: "
                            + caught.GetType().Name + "; nothing else removed");
                        return UninstallOutcome.FolderNotRemoved;
                    }
                    steps.Sleep(DeleteRetry);
                }
            }
        }

        return UninstallOutcome.Removed;
    }

    /// <summary>
    /// Puts the setup's own file back into the install folder, so a run that
    /// stopped on a busy folder leaves the setup where the next run looks
    /// for it.
    /// </summary>
    private static void PutBack(UninstallPlan plan, string? moved, UninstallSteps steps)
    {
        if (moved is null) return;
        try
        {
            Directory.CreateDirectory(plan.InstallRoot);
            File.Move(moved, plan.KeptSetup);
            // The temporary folder goes only after the file is back; it is empty then, so a
            // non-recursive delete is enough.
            Directory.Delete(Path.GetDirectoryName(moved)!);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            steps.Log("could not put the uninstaller back: " + caught.GetType().Name);
        }
    }

    /// <summary>
    /// True when a folder on the way down to the install folder is a link or
    /// a reparse point; that is logged.
    /// </summary>
    private static bool LinkFound(UninstallPlan plan, UninstallSteps steps)
    {
        string? found = plan.LinkOnTheWay();
        if (found is null) return false;

        // Ordinal compare is enough: both values come from the same path strings built in the
        // plan.
        steps.Log((found == plan.InstallRoot ? "the install folder" : "a folder above the install folder")
            + " is a link; stopped");
        return true;
    }

    /// <summary>
    /// Takes the shortcut away when it points at this install's app. Another
    /// app's shortcut, and one removed by hand before this ran, are left
    /// alone.
    /// </summary>
    private static bool RemoveShortcut(UninstallPlan plan, UninstallSteps steps)
    {
        // A missing shortcut is not an error; Try logs it as nothing of ours.
        if (!File.Exists(plan.Shortcut)) return false;

        string? target = ReadTarget(plan.Shortcut, steps);
        // A shortcut that cannot be read is left alone rather than removed on a guess.
        if (target is null || !plan.IsTheApp(target)) return false;

        File.Delete(plan.Shortcut);
        return true;
    }

    /// <summary>The shortcut's target; null when it could not be read.</summary>
    private static string? ReadTarget(string shortcut, UninstallSteps steps)
    {
        try { return steps.ShortcutTarget(shortcut); }
        catch (Exception caught)
        {
            steps.Log("start menu shortcut could not be read: " + caught.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Takes the start-at-login entry away when this install has one pointing
    /// at it, along with the switch for it that Explorer writes itself.
    /// </summary>
    private static bool RemoveStartupEntry(UninstallPlan plan, IInstallRegistry registry)
    {
        string name = StartupList.EntryName(plan.Identity);
        string? value = registry.ReadString(@"Software\Microsoft\Windows\CurrentVersion\Run", name);
        // Only an entry that opens the app under this install folder is removed; one pointing
        // elsewhere belongs to another install.
        if (value is null || !LinkScheme.OpensAppUnder(value, plan.InstallRoot))
        {
            return false;
        }

        registry.DeleteValue(@"Software\Microsoft\Windows\CurrentVersion\Run", name);
        // Deleted after the Run value, and only when that value was ours.
        registry.DeleteValue(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", name);
        return true;
    }

    /// <summary>Logs what came of one tidying step, whatever it was.</summary>
    private static void Try(UninstallSteps steps, string what, Func<bool> remove)
    {
        try
        {
            // Exceptions outside the listed types are not caught here and end the whole run.
            steps.Log(remove() ? what + " removed" : what + ": nothing of ours to remove");
        }
        catch (Exception caught)
            when (caught is IOException or UnauthorizedAccessException
                or System.Security.SecurityException or ArgumentException)
        {
            steps.Log(what + " not removed: " + caught.GetType().Name);
        }
    }
}
