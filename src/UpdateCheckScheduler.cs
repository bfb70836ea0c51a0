/*
 * Runs a background loop that waits an initial delay (4 seconds by default), then repeatedly asks
 * UpdaterService to check for updates on the owner window's UI thread, pausing the interval (5
 * minutes by default) between checks until disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MitaRix.CanteenPos;

public sealed class UpdateCheckScheduler : IDisposable
{
    private readonly Window _owner;
    private readonly TimeSpan _initialDelay;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _cts = new();

    public UpdateCheckScheduler(Window owner, TimeSpan? initialDelay = null, TimeSpan? interval = null)
    {
        _owner = owner;
        _initialDelay = initialDelay ?? TimeSpan.FromSeconds(4);
        _interval = interval ?? TimeSpan.FromMinutes(5);
    }

    public void Start()
    {
        var token = _cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancelling the token during either delay throws TaskCanceledException, which the
                // catch swallows so the loop ends quietly.
                await Task.Delay(_initialDelay, token);
                while (!token.IsCancellationRequested)
                {
                    await _owner.Dispatcher.InvokeAsync(() => UpdaterService.CheckForUpdatesAsync(_owner));
                    await Task.Delay(_interval, token);
                }
            }
            catch (TaskCanceledException) { }
        }, token);
    }

    public void Dispose() => _cts.Cancel();
}
