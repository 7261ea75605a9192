namespace ScreenLock.Services;

/// <summary>
/// Keeps one Screen Lock per user session with a named mutex.
/// </summary>
public static class SingleInstance
{
    private const string MutexName = @"Local\ScreenLock.SingleInstance";

    private static Mutex? _mutex;

    public static bool TryAcquire()
    {
        var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            return false;
        }
        _mutex = mutex;
        return true;
    }

    /// <summary>
    /// Safe to call when this process never took the mutex; OnExit calls it after every shutdown.
    /// </summary>
    public static void Release()
    {
        if (_mutex == null) return;
        _mutex.ReleaseMutex();
        _mutex.Dispose();
        _mutex = null;
    }
}
