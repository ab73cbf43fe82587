// Stands in for the phone's main thread and its message loop: one thread that runs queued work in
// order, the SynchronizationContext that awaits resume on, and MAUI's IDispatcher,
// IDispatcherProvider and IDispatcherTimer on top of it.
using System.Collections.Concurrent;

namespace BatonDevice;

public sealed class UiThread : IDisposable
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();
    private readonly Thread _thread;
    private readonly Action<Exception> _onCrash;
    private long _processed;
    private volatile bool _executing;

    public UiThread(Action<Exception> onCrash)
    {
        _onCrash = onCrash;
        Context = new UiSynchronizationContext(this);
        Dispatcher = new UiDispatcher(this);
        _thread = new Thread(Loop) { Name = "phone-ui", IsBackground = true };
        _thread.Start();
    }

    public SynchronizationContext Context { get; }
    public IDispatcher Dispatcher { get; }
    public bool IsCurrent => Thread.CurrentThread == _thread;

    /// <summary>Work items run so far; with <see cref="Busy"/> it tells when the UI has gone quiet.</summary>
    public long Processed => Interlocked.Read(ref _processed);
    public bool Busy => _executing || _queue.Count > 0;

    public void Post(SendOrPostCallback callback, object? state)
    {
        if (_queue.IsAddingCompleted) return; // the phone is off: late work is dropped
        try { _queue.Add((callback, state)); }
        catch (InvalidOperationException) { }
    }

    public void Post(Action action) => Post(_ => action(), null);

    public Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return true; });

    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (IsCurrent)
        {
            try { tcs.SetResult(func()); } catch (Exception e) { tcs.SetException(e); }
            return tcs.Task;
        }
        Post(_ =>
        {
            try { tcs.SetResult(func()); } catch (Exception e) { tcs.SetException(e); }
        }, null);
        return tcs.Task;
    }

    /// <summary>Runs on the UI thread and waits; from the UI thread itself it runs inline.</summary>
    public T Invoke<T>(Func<T> func) => IsCurrent ? func() : InvokeAsync(func).GetAwaiter().GetResult();

    private void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(Context);
        foreach (var (callback, state) in _queue.GetConsumingEnumerable())
        {
            _executing = true;
            try { callback(state); }
            catch (Exception e) { _onCrash(e); }
            finally
            {
                _executing = false;
                Interlocked.Increment(ref _processed);
            }
        }
    }

    public void Dispose()
    {
        _queue.CompleteAdding();
        if (!IsCurrent) _thread.Join(TimeSpan.FromSeconds(5));
    }
}

/// <summary>Posts to the UI thread; an exception escaping an async void method arrives here as a
/// posted throw and is reported as a crash by the loop.</summary>
public sealed class UiSynchronizationContext(UiThread ui) : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => ui.Post(d, state);

    public override void Send(SendOrPostCallback d, object? state) =>
        ui.Invoke(() => { d(state); return true; });

    public override SynchronizationContext CreateCopy() => this;
}

public sealed class UiDispatcher(UiThread ui) : IDispatcher
{
    public bool IsDispatchRequired => !ui.IsCurrent;

    public bool Dispatch(Action action)
    {
        ui.Post(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            timer?.Dispose();
            ui.Post(action);
        });
        timer.Change(delay < TimeSpan.Zero ? TimeSpan.Zero : delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiDispatcherTimer(ui);
}

/// <summary>The one dispatcher for every thread: like a phone, everything UI goes to the main thread.</summary>
public sealed class UiDispatcherProvider(IDispatcher dispatcher) : IDispatcherProvider
{
    public IDispatcher GetForCurrentThread() => dispatcher;
}

public sealed class UiDispatcherTimer(UiThread ui) : IDispatcherTimer
{
    private Timer? _timer;
    private int _generation;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    public event EventHandler? Tick;

    public void Start()
    {
        if (IsRunning) return;
        IsRunning = true;
        var generation = ++_generation;
        var interval = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
        _timer = new Timer(_ => ui.Post(() => OnTick(generation)), null, interval,
            IsRepeating ? interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        IsRunning = false;
        _generation++;
        _timer?.Dispose();
        _timer = null;
    }

    private void OnTick(int generation)
    {
        if (!IsRunning || generation != _generation) return;
        if (!IsRepeating) Stop();
        Tick?.Invoke(this, EventArgs.Empty);
    }
}
