namespace Pelvotec.Setup;

// One install, update, or uninstall at a time per installed copy.
internal sealed class SetupLock : IDisposable
{
    private readonly string _name;
    private Mutex? _mutex;
    private bool _held;

    public SetupLock(string name) => _name = name;

    public bool TryTake(TimeSpan wait)
    {
        // Created unowned on first take. Ownership comes only from WaitOne, so one instance can
        // take and release again.
        _mutex ??= new Mutex(false, _name);
        try
        {
            _held = _mutex.WaitOne(wait);
        }
        catch (AbandonedMutexException)
        {
            // The holder died with it held, so the lock is ours.
            _held = true;
        }

        return _held;
    }

    public void Release()
    {
        // ReleaseMutex throws when the calling thread does not own the mutex, so a failed take
        // must never release.
        if (!_held) return;
        _held = false;
        _mutex!.ReleaseMutex();
    }

    public void Dispose() => _mutex?.Dispose();
}
