/*
 * Tests check how setup reads its command line into a mode and a restart flag, and the order in
 * which update mode calls its steps. Each step is a fake that appends its name to one shared list,
 * so a single list comparison checks both which steps ran and their order. A last test runs the
 * built setup program as a separate process and checks its exit code.
 */
using System.Diagnostics;
using Pelvotec.Core.Install;
using Pelvotec.Core.Updates;

namespace Pelvotec.Tests;

public sealed class SetupTests
{
    /// <summary>
    /// An empty line means install, and a restart is expected unless --no-restart is given. Mixing
    /// --uninstall with --update, or giving --no-restart without a mode, is refused.
    /// </summary>
    [Theory]
    [InlineData("", SetupMode.Install, true)]
    [InlineData("--update --wait-pid 42", SetupMode.Update, true)]
    [InlineData("--update --no-restart", SetupMode.Update, false)]
    [InlineData("--uninstall", SetupMode.Uninstall, true)]
    [InlineData("--uninstall --update", SetupMode.Refuse, true)]
    [InlineData("--no-restart", SetupMode.Refuse, false)]
    public void CommandPicksTheModeAndTheRestart(string line, SetupMode mode, bool restarts)
    {
        // RemoveEmptyEntries turns the empty line into zero arguments rather than one empty
        // argument, which is what selects install mode.
        var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Comparing a tuple makes one failure report show both the mode and the restart flag.
        Assert.Equal((mode, restarts), (SetupCommand.ModeFor(args), SetupCommand.RestartsApp(args)));
    }

    // The steps of update mode, each call written into one list in order.
    static UpdateModeSteps Steps(List<string> calls, Func<TimeSpan, bool> tryTake, Func<UpdateReport> update) => new(
        wait => { calls.Add("take " + wait.TotalMinutes); return tryTake(wait); },
        () => calls.Add("release"),
        (pid, _) => { calls.Add("wait " + pid); return true; },
        () => false,
        _ => calls.Add("sleep"),
        () => { calls.Add("update"); return update(); },
        () => calls.Add("start"),
        line => calls.Add("log " + line));

    [Fact]
    public void UpdateModeWaitsForTheAppUpdatesReleasesThenStartsIt()
    {
        var calls = new List<string>();
        // The lock is taken at once with a zero wait, and process 7 is waited for before updating.
        // The lock is released before the app starts.
        Assert.True(UpdateMode.Run(7, Steps(calls, _ => true, () => new UpdateReport(UpdateOutcome.Installed, ""))));
        Assert.Equal(["take 0", "wait 7", "update", "release", "start"], calls);

        calls.Clear();
        // With no process id there is no wait, and startApp false leaves out the start. An
        // UpToDate result still counts as success.
        Assert.True(UpdateMode.Run(null, Steps(calls, _ => true, () => new UpdateReport(UpdateOutcome.UpToDate, "")), startApp: false));
        Assert.Equal(["take 0", "update", "release"], calls);
    }

    [Fact]
    public void UpdateModeOnlyStartsTheAppWhileAnotherSetupKeepsTheLock()
    {
        var calls = new List<string>();
        // The lock is refused twice, first with no wait and then with a 30-minute wait. The
        // throwing update is never reached, yet the app is still waited for and started, and Run
        // reports false.
        Assert.False(UpdateMode.Run(7, Steps(calls, _ => false, () => throw new InvalidOperationException())));
        Assert.Equal(["take 0", "take 30", "wait 7", "log another setup is still running; starting the app without updating", "start"], calls);
    }

    [Fact]
    public void UpdateModeStillStartsTheAppAfterAThrowingUpdate()
    {
        var calls = new List<string>();
        // Even when the update throws, the lock is released before the log line, which names the
        // exception type. The app is still started afterwards.
        Assert.False(UpdateMode.Run(7, Steps(calls, _ => true, () => throw new HttpRequestException())));
        Assert.Equal(["take 0", "wait 7", "update", "release", "log update mode stopped early (HttpRequestException); starting the app", "start"], calls);
    }

    [Fact]
    public void SetupBuiltWithoutItsValuesExitsThree()
    {
        // The setup project is built beside the tests without the three values.
        var tests = AppContext.BaseDirectory;
        // The configuration name is the parent of the test output folder, so bin/Debug/net10.0
        // gives Debug. The setup DLL is then looked up under that same configuration.
        var configuration = new DirectoryInfo(tests).Parent!.Name;
        // Climbing five folders from the output folder reaches the folder that holds
        // Pelvotec.Setup.
        var setup = Path.GetFullPath(Path.Combine(tests, "../../../../../Pelvotec.Setup/bin", configuration, "net10.0/PelvotecSetup.dll"));
        // Standard output is redirected and never read, so setup's output stays out of the test
        // log.
        using var run = Process.Start(new ProcessStartInfo("dotnet", ["exec", setup]) { RedirectStandardOutput = true })!;
        run.WaitForExit();
        Assert.Equal(3, run.ExitCode);
    }
}
