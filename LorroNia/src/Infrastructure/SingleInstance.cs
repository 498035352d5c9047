namespace LorroNia.Infrastructure;

/// <summary>
/// Keeps LorroNia to one process per Windows session. The first process holds a named mutex; a
/// later one finds it taken, tells the first what it was asked to do through one of two named
/// events, and exits.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activate;
    private readonly EventWaitHandle _openSettings;
    private readonly ManualResetEvent _stop = new(false);
    private Thread? _listener;

    public SingleInstance(string name)
    {
        // "Local\" scopes the names to this session, so another user signed in on the same PC
        // runs an instance of their own.
        _mutex = new Mutex(true, $@"Local\{name}", out var createdNew);
        IsFirstInstance = createdNew;
        // Both sides open the same events here, so a signal sent while the first instance is
        // still starting up (say, showing the licence agreement) waits in the event until Listen
        // picks it up.
        _activate = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\{name}.Activate");
        _openSettings = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\{name}.OpenSettings");
    }

    public bool IsFirstInstance { get; }

    /// <summary>Called by a later instance: asks the first to show itself, or its settings.</summary>
    public void SignalFirstInstance(bool openSettings) => (openSettings ? _openSettings : _activate).Set();

    /// <summary>
    /// Runs the matching callback each time a later instance signals. The callbacks run on a
    /// background thread, so the caller marshals them to its UI thread.
    /// </summary>
    public void Listen(Action onActivate, Action onOpenSettings)
    {
        _listener = new Thread(() =>
        {
            // The order matches WaitAny's index: 0 activate, 1 settings, 2 stop.
            WaitHandle[] handles = [_activate, _openSettings, _stop];
            while (true)
            {
                switch (WaitHandle.WaitAny(handles))
                {
                    case 0: onActivate(); break;
                    case 1: onOpenSettings(); break;
                    default: return;
                }
            }
        })
        { IsBackground = true, Name = "LorroNia.SingleInstance" };
        _listener.Start();
    }

    public void Dispose()
    {
        _stop.Set();
        // The listener is waited for, so it never waits on an event disposed below. Its
        // callbacks only queue work, so this takes no time.
        _listener?.Join();
        // Only the first instance owns the mutex, and it releases it on the thread that took it
        // (App creates and disposes this on the UI thread).
        if (IsFirstInstance) _mutex.ReleaseMutex();
        _mutex.Dispose();
        _activate.Dispose();
        _openSettings.Dispose();
        _stop.Dispose();
    }
}
