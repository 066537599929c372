using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Pelvotec.Core;
using Pelvotec.Core.Install;
using Pelvotec.Core.InstallSource;
using Pelvotec.Core.Setup;
using Pelvotec.Core.Updates;

namespace Pelvotec.Setup;

// The tool that installs, updates and uninstalls the app for the current user, without admin
// rights. Exit 0 is success.
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var mode = SetupCommand.ModeFor(args);
        var restarting = mode is SetupMode.Update;
        // Separate from the mode. In restart mode it decides whether the app is started again
        // afterwards, and the start below needs both.
        var restart = SetupCommand.RestartsApp(args);

        // A build without the application identity, its update key or an https feed cannot
        // install anything. A restart still starts the app it came with.
        var identity = AppIdentity.FromAppId(Metadata("PelvotecAppId"));
        var updateKey = UpdatePublicKey.TryParse(Metadata("PelvotecUpdatePublicKey"));
        if (identity is null
            || updateKey is null
            || !Uri.TryCreate(Metadata("PelvotecFeedUrl"), UriKind.Absolute, out var feedUrl)
            || feedUrl.Scheme != Uri.UriSchemeHttps)
        {
            // Without an identity the per-user root cannot be found, so the start uses this
            // binary's own folder. Exit 3 sets a build that cannot install apart from an ordinary
            // failure (1).
            if (restarting && restart) StartApp(new AppInstaller(AppContext.BaseDirectory), null);
            return 3;
        }

        var root = InstalledCopy.RootFor(
            identity, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        var log = new SetupLog(Path.Combine(root, "setup.log"));
        var installer = new AppInstaller(root);
        // The Local\ prefix keeps the mutex to this session. The name is per app id, so install,
        // update and uninstall all exclude one another.
        using var setupLock = new SetupLock("Local\\" + identity.AppId + ".setup");

        // The restart an update asks for: wait for the running copy to go, update, and start it again.
        if (restarting)
            return UpdateMode.Run(WaitPid(args), new UpdateModeSteps(
                setupLock.TryTake,
                setupLock.Release,
                WaitForExit,
                () => IsAppRunning(identity),
                Thread.Sleep,
                () => Update(identity, updateKey, feedUrl, installer, isUpdate: true, log),
                () => StartApp(installer, log),
                log.Write), restart)
                ? 0
                : 1;

        // Checked only after restart mode, so arguments that pick the restart never reach this
        // test.
        if (mode is SetupMode.Refuse) return 1;
        if (mode is SetupMode.Uninstall) return Uninstall(identity, setupLock) ? 0 : 1;

        // Records where the downloaded file came from, before anything else is written.
        InstallSourceCapture.TryCaptureAtInstall(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            identity,
            () => DownloadMark.ReadFor(Environment.ProcessPath),
            feedUrl);

        // SetupLog swallows IO errors, so anything logged before the folder exists would be
        // silently lost.
        Directory.CreateDirectory(root);

        var turn = UpdateModeWait.TakeSetupLock(false, setupLock.TryTake);
        if (turn is SetupTurn.Run)
        {
            try
            {
                // A running copy is left as it is and nothing is installed. The finally below
                // still releases the lock.
                if (IsAppRunning(identity))
                {
                    log.Write("the app is already running; nothing to do");
                    return 0;
                }

                // A failed reset is only logged; the install goes ahead anyway.
                if (!FileSetupProgressStore.ForgetForReinstall(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), identity))
                    log.Write("could not reset setup for the reinstall");

                var report = Update(identity, updateKey, feedUrl, installer, isUpdate: false, log);
                // Runs even after a failed update, starting whatever copy is on disk. StartApp
                // does nothing when the exe is missing.
                StartApp(installer, log);
                return report.Outcome is UpdateOutcome.Installed or UpdateOutcome.UpToDate ? 0 : 1;
            }
            finally
            {
                setupLock.Release();
            }
        }

        // Another setup holds the lock and does the work, so this is not counted as a failure.
        log.Write("another setup is already running");
        return 0;
    }

    private static UpdateReport Update(
        AppIdentity identity,
        UpdatePublicKey updateKey,
        Uri feedUrl,
        AppInstaller installer,
        bool isUpdate,
        SetupLog log)
    {
        // Long enough for the download itself.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PelvotecSetup/1.0");
        var runner = new UpdateRunner(http, updateKey, identity.AppId, feedUrl, installer);
        UpdateReport report;
        try
        {
            // Any exception becomes a Failed report carrying only the exception type's name, so
            // the registration steps below still run.
            report = runner.RunAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            report = new UpdateReport(UpdateOutcome.Failed, ex.GetType().Name, null);
        }

        log.Write($"{report.Outcome} {report.Detail} {report.Version?.ToString(4)}".Trim());

        // Both run whatever the outcome, so the link and registration follow the copy now on disk.
        LinkRegistration.Run(identity, installer, log);
        InstallRegistration.Run(identity, installer, isUpdate, log);

        return report;
    }

    // Removes the installed copy and its registration. What this process still holds, its own file
    // and the folder, is removed after it has exited.
    private static bool Uninstall(AppIdentity identity, SetupLock setupLock)
    {
        UninstallPlan plan;
        var scratch = Path.GetTempPath();

        // Logged outside the install folder, since that folder is being removed.
        var log = new SetupLog(Path.Combine(scratch, identity.AppId + ".uninstall.log"));

        try
        {
            plan = UninstallPlan.For(
                identity,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs));
        }
        catch (ArgumentException)
        {
            log.Write("uninstall refused: the user's folders are not where they should be");
            return false;
        }

        // Leave the working folder so that it does not keep the install folder in use.
        try
        {
            Directory.SetCurrentDirectory(scratch);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        log.Write("uninstall started");

        var report = Uninstaller.Run(
            plan,
            new UninstallSteps(
                setupLock.TryTake,
                setupLock.Release,
                () => StopRunningFrom(plan, Path.GetFileNameWithoutExtension("PelvotecSetup.exe")),
                () => StopRunningFrom(plan, Path.GetFileNameWithoutExtension("Pelvotec.exe")),
                StartMenuShortcut.TargetOf,
                new CurrentUserRegistry(),
                Environment.ProcessPath,
                scratch,
                Thread.Sleep,
                log.Write));

        log.Write("uninstall " + report.Outcome);

        // The handoff happens only when both a leftover file and a leftover folder are reported.
        if (report.LeftoverFile is { } file && report.LeftoverFolder is { } folder)
            CleanUpAfterExit(file, folder);

        return report.Outcome is UninstallOutcome.Removed;
    }

    // Kills copies of the named program that run from inside the install folder, for up to three
    // rounds. A copy running from anywhere else is left alone.
    private static bool StopRunningFrom(UninstallPlan plan, string name)
    {
        // A round repeats only when a killed copy did not exit within 10 s. Three rounds of that
        // give up and return false.
        for (var round = 0; round < 3; round++)
        {
            var waiting = false;
            foreach (var process in Process.GetProcessesByName(name))
            using (process)
            {
                try
                {
                    // Setup may itself run from the install folder; without this check it would
                    // kill itself.
                    if (process.Id == Environment.ProcessId) continue;
                    var location = process.MainModule?.FileName;
                    if (location is null || !UninstallPlan.IsInside(location, plan.InstallRoot)) continue;

                    process.Kill();
                    waiting |= !process.WaitForExit(TimeSpan.FromSeconds(10));
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // It ended on its own between the check and the kill, or its path is not this
                    // process's to read.
                }
            }

            if (!waiting) return true;
        }

        return false;
    }

    // Hands the running copy of Setup and the install folder to a hidden cmd that removes them
    // after this process has exited: the file cannot delete itself.
    private static void CleanUpAfterExit(string file, string folder)
    {
        var arguments = SelfCleanup.CmdArguments(file, folder);
        // With no arguments nothing is handed off and the leftovers stay.
        if (arguments is null) return;

        try
        {
            // Uses the full path to cmd.exe rather than a PATH search. Its working folder is the
            // system folder, so cmd does not hold the install folder it deletes.
            var cmd = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Environment.SystemDirectory
            };
            // Dispose only drops the handle; cmd keeps running after this process exits.
            Process.Start(cmd)?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or IOException)
        {
        }
    }

    // Values stamped into this binary as assembly metadata.
    private static string? Metadata(string name)
        => typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == name)?.Value;

    // The pid the update's caller asks to wait for, when it gave one.
    private static int? WaitPid(string[] args)
    {
        var i = Array.IndexOf(args, "--wait-pid");
        // "--wait-pid" as the last argument, with no value after it, means no pid.
        if (i < 0 || i + 1 >= args.Length) return null;
        // NumberStyles.None accepts digits only: "42" gives 42, while "-1", "+42" and " 42" give
        // null.
        return int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid) ? pid : null;
    }

    private static bool WaitForExit(int pid, TimeSpan timeout)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.WaitForExit(timeout);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id.
            return true;   // it has already gone
        }
    }

    // The question the app asks the same way: is a copy of it holding its name.
    private static bool IsAppRunning(AppIdentity identity)
    {
        // Only the name's existence is tested. The handle is closed at once so that this process
        // does not keep the mutex alive itself.
        if (!Mutex.TryOpenExisting(SingleInstance.LockName(identity.AppId), out var mutex)) return false;
        mutex.Dispose();
        return true;
    }

    private static void StartApp(AppInstaller installer, SetupLog? log)
    {
        if (!File.Exists(installer.AppExe)) return;

        try
        {
            Process.Start(new ProcessStartInfo(installer.AppExe) { UseShellExecute = false, WorkingDirectory = installer.AppFolder })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or IOException)
        {
            log?.Write("could not start the app: " + ex.GetType().Name);
        }
    }
}
