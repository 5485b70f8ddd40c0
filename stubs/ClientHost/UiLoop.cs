// Stand-in for the WinUI dispatcher queue (not the real one): the host's main thread runs one
// queue of work items, as the UI thread of a WinUI window does. It is MAUI's dispatcher for every
// thread, the UI thread's SynchronizationContext (awaits there resume on it) and MainThread's.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace ClientHost;

sealed class UiLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread = Thread.CurrentThread;

    /// <summary>Runs after each work item (the host keeps MAUI's focus flags in step there).</summary>
    public Action? AfterEach;

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action)
    {
        try { queue.Add(action); return true; }
        catch (InvalidOperationException) { return false; } // the loop has ended
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    public IDispatcher? GetForCurrentThread() => this;

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs the action on the UI thread (its exception ends the program there, see Run) and waits for it.</summary>
    public void Invoke(Action action)
    {
        if (!IsDispatchRequired) { action(); return; }
        using var done = new ManualResetEventSlim();
        if (Dispatch(() => { try { action(); } finally { done.Set(); } })) done.Wait();
    }

    /// <summary>Ends the loop once the items queued so far have run.</summary>
    public void Stop() => Dispatch(() => queue.CompleteAdding());

    /// <summary>Runs queued items on this thread until Stop. An exception no handler caught ends
    /// the program, as an unhandled exception on a WinUI UI thread does.</summary>
    public void Run()
    {
        SetSynchronizationContext(this);
        foreach (var action in queue.GetConsumingEnumerable())
        {
            try { action(); AfterEach?.Invoke(); }
            catch (Exception ex)
            {
                Program.Error("unhandled exception on the UI thread: " + ex);
                Environment.Exit(1);
            }
        }
    }

    /// <summary>A DispatcherQueueTimer: ticks run on the UI thread; Stop drops a tick already queued.</summary>
    private sealed class LoopTimer(UiLoop loop) : IDispatcherTimer
    {
        private int generation;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            IsRunning = true;
            Schedule(generation);
        }

        public void Stop()
        {
            IsRunning = false;
            generation++;
        }

        private void Schedule(int gen) =>
            Task.Delay(Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1)).ContinueWith(_ => loop.Dispatch(() =>
            {
                if (!IsRunning || gen != generation) return;
                if (IsRepeating) Schedule(gen); else Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }));
    }
}
