namespace Pelvotec.Core.Updates;

/// <summary>
/// Every side effect of detached update mode, as a parameter so that its sequencing can be
/// tested on its own.
/// </summary>
public sealed record UpdateModeSteps(
    Func<TimeSpan, bool> TryTakeSetupLock,
    Action ReleaseSetupLock,
    Func<int, TimeSpan, bool> WaitForPid,
    Func<bool> AppRunning,
    Action<TimeSpan> Sleep,
    Func<UpdateReport> Update,
    Action StartApp,
    Action<string> Log);

/// <summary>
/// The sequencing of detached update mode, as a pure function over its seams.
/// </summary>
public static class UpdateMode
{
    /// <returns>true only when the update ran and either updated or found nothing to do.</returns>
    public static bool Run(int? appPid, UpdateModeSteps steps, bool startApp = true)
    {
        // Any exception here is caught and logged, so that a setup that could not finish
        // still starts the app.
        var effective = false;
        try
        {
            // Always called as an update, so this never returns Leave, only Run or LaunchOnly.
            var turn = UpdateModeWait.TakeSetupLock(true, steps.TryTakeSetupLock);
            try
            {
                // The app is waited on in both branches, because it must have exited before
                // anything is swapped or relaunched.
                UpdateModeWait.WaitForAppExit(appPid, steps.WaitForPid, steps.AppRunning, steps.Sleep, steps.Log);
                if (turn is SetupTurn.LaunchOnly)
                    // This setup lost the lock to another one that may well take the update,
                    // so nothing is changed here - but the app must still open.
                    steps.Log("another setup is still running; starting the app without updating");
                else
                    effective = steps.Update().Outcome is UpdateOutcome.Installed or UpdateOutcome.UpToDate;
            }
            finally
            {
                // Released before the app is started, so the app does not find this process
                // still holding the lock.
                if (turn is SetupTurn.Run) steps.ReleaseSetupLock();
            }
        }
        catch (Exception ex)
        {
            // Reset here in case the exception came after Update had already set it to true.
            effective = false;
            // TryLog is used because a throwing Log must not stop StartApp from being reached.
            TryLog(steps, $"update mode stopped early ({ex.GetType().Name})" + (startApp ? "; starting the app" : ""));
        }

        // Without startApp, the result is returned and nothing else happens.
        if (!startApp) return effective;
        try { steps.StartApp(); }
        catch (Exception ex)
        {
            // Logged rather than empty: "the updater swapped in its output but nothing else
            // happened" is exactly the report this line is the first clue toward.
            TryLog(steps, "could not start the app: " + ex.GetType().Name);
        }
        return effective;
    }

    // Logging itself may fail, so it is guarded like everything else here.
    static void TryLog(UpdateModeSteps steps, string line)
    {
        // Any failure is swallowed so that logging can never end the run.
        try { steps.Log(line); }
        catch (Exception) { }
    }
}

/// <summary>
/// The waiting policies of detached update mode, kept apart so they can be tested on their own.
/// </summary>
public static class UpdateModeWait
{
    /// <summary>
    /// How long to wait on the app's process before falling back to polling whether the app
    /// is still running.
    /// </summary>
    public static readonly TimeSpan PidWait = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The fallback's polling interval.
    /// </summary>
    public static readonly TimeSpan Poll = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long an update waits for another setup to release the lock before it only
    /// launches the app.
    /// </summary>
    public static readonly TimeSpan SetupLockWait = TimeSpan.FromMinutes(30);

    /// <summary>The lock a turn must hold to go on after another setup.</summary>
    public static SetupTurn TakeSetupLock(bool isUpdate, Func<TimeSpan, bool> tryTake)
    {
        // A zero-length first try means the uncontended case never waits.
        if (tryTake(TimeSpan.Zero)) return SetupTurn.Run;

        // An update waits up to SetupLockWait (30 minutes) and then still launches. Anything that
        // is not an update leaves at once without waiting.
        return isUpdate
            ? tryTake(SetupLockWait) ? SetupTurn.Run : SetupTurn.LaunchOnly
            : SetupTurn.Leave;
    }

    public static void WaitForAppExit(int? pid, Func<int, TimeSpan, bool> waitForPid, Func<bool> appRunning,
        Action<TimeSpan> sleep, Action<string> log)
    {
        // A confirmed exit skips polling. A timeout or an exception falls through to polling
        // appRunning.
        if (pid is int known && PidConfirmedGone(known, waitForPid, log)) return;

        var announced = false;
        // There is no upper bound here: the loop ends only once appRunning reports false.
        while (appRunning())
        {
            if (!announced)
            {
                // Said once rather than every poll: a stuck quit is then one clear log
                // line instead of a flood of identical ones.
                log("the app has not quit yet; still waiting");
                announced = true;
            }

            sleep(Poll);
        }
    }

    // A Process handle can be refused where process inspection is restricted. The wait falls
    // back to watching the file lock instead of taking the whole update down.
    static bool PidConfirmedGone(int pid, Func<int, TimeSpan, bool> waitForPid, Action<string> log)
    {
        try { return waitForPid(pid, PidWait); }
        catch (Exception ex)
        {
            log($"could not watch the app's process ({ex.GetType().Name}); watching its lock instead");
            return false;
        }
    }
}
