namespace PCSubtitle.App.Services;

/// <summary>
/// The first instance holds a named mutex; a later launch finds it taken, signals a named event and
/// quits, and the first instance's listener runs the callback that brings it to the front.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activationSignal;
    private RegisteredWaitHandle? _listener;

    public SingleInstanceGuard(string name)
    {
        _mutex = new Mutex(false, name, out var createdNew);
        IsPrimaryInstance = createdNew;
        _activationSignal = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Activate");
    }

    public bool IsPrimaryInstance { get; }

    public void NotifyPrimary() => _activationSignal.Set();

    /// <summary>
    /// The callback runs on a thread-pool thread each time a later launch signals.
    /// </summary>
    public void StartListening(Action onActivationRequested)
    {
        _listener = ThreadPool.RegisterWaitForSingleObject(_activationSignal,
            (_, _) => onActivationRequested(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    public void Dispose()
    {
        _listener?.Unregister(null);
        _activationSignal.Dispose();
        _mutex.Dispose();
    }
}
