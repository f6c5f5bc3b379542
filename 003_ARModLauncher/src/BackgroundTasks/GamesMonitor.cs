/*
 * Runs at most one background watch loop at a time. StartAutoHook creates the task and its
 * cancellation source under _lock, and StopAutoHook detaches both under the same lock, then
 * cancels and awaits outside it. The loop looks for a game process every second, logs whether a
 * licence is set, and polls that process until it exits before looking again. SetLicense can be
 * called from any thread, because the loop reads the licence under the lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ARModLauncher.Utils;
using PInvoke;

namespace ARModLauncher.BackgroundTasks;

/// <summary>
/// Auto hook: watches for a game started outside the launcher, once a second, and follows it until
/// it exits. Hooking it is done by a native payload (with the licence set here) that is not part
/// of this build, so a found game is only logged.
/// </summary>
internal class GamesMonitor
{
    private readonly object _lock = new();
    private string? _license;
    private CancellationTokenSource? _cancel;
    private Task? _task;

    public void SetLicense(string? license)
    {
        lock (_lock) { _license = license; }
    }

    /// <summary>
    /// The returned task is always already complete, since the loop runs on the thread pool and the
    /// caller does not wait for it.
    /// </summary>
    public Task StartAutoHook(bool throwIfAlreadyStarted)
    {
        lock (_lock)
        {
            if (_task is not null)
            {
                if (throwIfAlreadyStarted)
                    throw new InvalidOperationException("AutoHook is already started");
                return Task.CompletedTask;
            }

            _cancel = new CancellationTokenSource();
            // The token is copied to a local, so the loop keeps its own token after StopAutoHook
            // clears _cancel.
            var cancel = _cancel.Token;
            _task = Task.Run(() => Monitor(cancel), cancel);
        }

        App.Log("AutoHook started");
        return Task.CompletedTask;
    }

    public async Task StopAutoHook(bool throwIfAlreadyStopped)
    {
        Task? task;
        CancellationTokenSource? cancel;
        lock (_lock)
        {
            if (_task is null)
            {
                if (throwIfAlreadyStopped)
                    throw new InvalidOperationException("AutoHook is already stopped");
                return;
            }

            (task, cancel) = (_task, _cancel);
            // The fields are cleared inside the lock so that a later StartAutoHook can begin a new
            // loop while the old task is still awaited outside it.
            _task = null;
            _cancel = null;
        }

        cancel!.Cancel();
        try
        {
            await task;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            cancel.Dispose();
        }

        App.Log("AutoHook stopped");
    }

    private async Task Monitor(CancellationToken cancel)
    {
        while (true)
        {
            try
            {
                using var game = Injector.FindFirstRa3Process();
                if (game is not null)
                {
                    bool hasLicense;
                    lock (_lock) { hasLicense = !string.IsNullOrEmpty(_license); }
                    App.Log($"AutoHook - game process {game.Id} found (licence set: {hasLicense}); the native hook is not available, it runs unhooked");
                    using var handle = ProcessUtils.OpenProcess(game.Id);
                    // Cancellation ends this wait too, through Task.Delay throwing
                    // OperationCanceledException.
                    while (!handle.HasExited())
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1), cancel);
                    }
                    App.Log($"AutoHook - game process {game.Id} exited");
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                App.LogError($"AutoHook - {e.Message}");
            }

            await Task.Delay(TimeSpan.FromSeconds(1), cancel);
        }
    }
}
