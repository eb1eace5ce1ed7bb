using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace VAClient.Services;

/// <summary>
/// The pump that drains the outbox for the life of the process.
/// </summary>
public sealed partial class FlightOutbox
{
    /// <summary>
    /// Sweeps, then waits: after a sweep that stopped blocked, for <see cref="Backoff"/> of the
    /// blocked sweeps in a row; after a clean one, until <see cref="Enqueue"/> wakes it or
    /// <see cref="IdleInterval"/> passes.
    /// </summary>
    private async Task PumpAsync(CancellationToken ct)
    {
        int blockedSweeps = 0;
        while (true)
        {
            bool blocked;
            try
            {
                blocked = await SweepAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // An unexpected failure must not end the pump, which is the only thing that files.
                // It backs off like a blocked sweep, so a failure that repeats does not spin.
                Trace.WriteLine($"Flight outbox sweep failed: {ex}");
                blocked = true;
            }

            if (blocked)
            {
                await Task.Delay(Backoff(++blockedSweeps), ct);
            }
            else
            {
                blockedSweeps = 0;
                await _wake.WaitAsync(IdleInterval, ct);
            }
        }
    }
}
