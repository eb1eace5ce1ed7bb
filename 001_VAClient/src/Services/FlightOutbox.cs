using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VAShared.Dtos.Acars;

namespace VAClient.Services;

/// <summary>
/// Keeps a finished flight on disk until the portal has accepted it.
///
/// The report is written down first (under a name derived from the flight, so
/// the same flight never queues twice) and a background pump retries it until
/// it lands. A report the portal <i>refuses</i> is a different case, and it
/// parks in a rejected file rather than retrying for ever.
/// <para>
/// One pump, not one task per flight: filing is serial work and the server
/// must never be hammered, least of all after the outage that made us queue.
/// </para>
/// </summary>
public sealed partial class FlightOutbox
{
    /// <summary>
    /// Only the newest 20 rejected files are kept; Prune deletes the oldest beyond that on every
    /// park.
    /// </summary>
    private const int MaxRejected = 20;
    private const string PendingSuffix = ".pirep.json";
    private const string RejectedSuffix = ".rejected.json";
    private static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan MaxRetry = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Measured from QueuedAt, so a report queued while offline for a fortnight is parked on the
    /// next sweep instead of being posted.
    /// </summary>
    private static readonly TimeSpan KeepTrying = TimeSpan.FromDays(14);
    private static readonly TimeSpan IdleInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A queued report together with when it was queued and, once refused,
    /// when and why.
    /// </summary>
    private sealed record QueuedFlight
    {
        public required CompleteFlightRequest Report { get; init; }

        public required DateTimeOffset QueuedAt { get; init; }

        /// <summary>
        /// When the portal refused this report — what tells a still-pending
        /// file apart from one that will never be accepted. Null while the
        /// report is merely waiting to be delivered.
        /// </summary>
        public DateTimeOffset? RejectedAt { get; init; }

        public string? Rejection { get; init; }
    }

    private readonly ApiClient _api;
    private readonly string _directory;
    private readonly Lock _gate = new();
    /// <summary>
    /// Capacity one: any number of wakes before the pump runs collapse into a single pass.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    private int _pending;
    private int _rejected;
    /// <summary>
    /// Reports that never reached disk exist only in this count, so it is added on every recount
    /// and is lost on restart.
    /// </summary>
    private int _unsaved;
    private string? _lastFiled;
    private string? _lastRejection;

    public FlightOutbox(ApiClient api)
    {
        _api = api;
        _directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "VelraVio", "outbox");

        Recount();
        RecallRejection();
        // Started from the constructor, so files left by an earlier session begin draining as soon
        // as the outbox is built.
        _ = Task.Run(() => PumpAsync(CancellationToken.None));
    }

    public OutboxStatus Status
    {
        get { using (_gate.EnterScope()) return new(_pending, _rejected, _lastFiled, _lastRejection); }
    }

    /// <summary>
    /// Writes a finished flight to disk and wakes the pump. Synchronous and
    /// quick — it is called on the landing path, where the one job is never to
    /// lose the report.
    /// </summary>
    public void Enqueue(CompleteFlightRequest report)
    {
        QueuedFlight entry = new() { Report = report, QueuedAt = DateTimeOffset.UtcNow };

        // The flight id leads so the folder is legible; the hash keeps the
        // name filesystem-safe and gives each flight exactly one file — the
        // same flight queued twice is neither dropped nor filed twice.
        if (!TryWrite(PathFor(report.FlightId, PendingSuffix), entry))
        {
            // The report could not be saved, so there is nothing to retry
            // from. Remember it for the session rather than losing the flight
            // silently.
            using (_gate.EnterScope())
            {
                _unsaved++;
                // Counted as rejected because there is no file to retry; Recount keeps it in the
                // total through _unsaved.
                _rejected++;
                _lastRejection = Rejection(report, "it could not be written to disk, so nothing can retry it.");
            }
            return;
        }

        // Recount runs before the wake so the status shows the new report even while the pump is
        // busy.
        Recount();
        Wake();
    }

    /// <summary>
    /// One pass over the queue. Returns true when it stopped on a report that
    /// is still worth delivering, so the caller backs off instead of
    /// hammering.
    /// </summary>
    private async Task<bool> SweepAsync(CancellationToken ct)
    {
        bool blocked = false;

        foreach (string path in Files(PendingSuffix))
        {
            QueuedFlight? entry = Read(path);
            if (entry is null) continue;

            // Past this age the report is given up on and parked.
            if (DateTimeOffset.UtcNow - entry.QueuedAt > KeepTrying)
            {
                Park(entry, path, "it sat in the queue for two weeks without being accepted.");
                continue;
            }

            try
            {
                CompleteFlightResponse filed = await _api.PostCompleteFlightAsync(entry.Report, ct);
                // The file is deleted only after the portal answers, so a crash between the two
                // resends the report; the per-flight file name keeps that to one report per
                // flight.
                Delete(path);
                using (_gate.EnterScope())
                    _lastFiled = $"PIREP {filed.PirepId:N} filed for {entry.Report.FlightNumber} — {filed.Status}.";
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or OperationCanceledException or ObjectDisposedException)
            {
                if (IsPermanent(ex))
                {
                    Park(entry, path, ex.Message);
                    continue;
                }
                // A transient failure stops the sweep so later reports wait behind it; the rest of
                // the queue is not tried against a portal that is down.
                blocked = true;
                break;
            }
        }

        Recount();
        return blocked;
    }

    /// <summary>
    /// Whether the portal has answered rather than failed. A refusal repeats
    /// for ever, so it parks; everything else — no network, a dropped
    /// connection, a timeout — may clear on its own.
    /// </summary>
    private static bool IsPermanent(Exception exception) => exception is ApiException
    {
        // 401 is left out because a refreshed sign-in may succeed, and 408 and 429 because waiting
        // may clear them; only the remaining 4xx answers park.
        StatusCode: >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError
            and not (HttpStatusCode.Unauthorized or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests)
    };

    /// <summary>
    /// The wait after consecutive failures, doubling from <see cref="FirstRetry"/>
    /// up to <see cref="MaxRetry"/>.
    /// </summary>
    private static TimeSpan Backoff(int refusals) =>
        TimeSpan.FromSeconds(Math.Min(FirstRetry.TotalSeconds * (1 << Math.Min(refusals - 1, 16)), MaxRetry.TotalSeconds));

    private QueuedFlight? Read(string path)
    {
        try
        {
            // A file holding the JSON literal null deserializes to null and is treated as corrupt
            // through the thrown JsonException.
            return JsonSerializer.Deserialize<QueuedFlight>(File.ReadAllBytes(path), ApiClient.Json)
                ?? throw new JsonException("The queued report was empty.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // The file cannot be deserialized into this shape. Move it out of
            // the way rather than failing on it on every pass.
            Park(null, path, "the queued file could not be read.");
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that is locked or unreadable just now is skipped for this pass and tried
            // again on the next.
            return null;
        }
    }

    private void Park(QueuedFlight? entry, string path, string reason)
    {
        try
        {
            if (entry is not null)
            {
                // The rejected copy is written before the pending file is deleted, so a failed
                // write leaves the report pending rather than losing it.
                if (TryWrite(PathFor(entry.Report.FlightId, RejectedSuffix),
                    entry with { RejectedAt = DateTimeOffset.UtcNow, Rejection = reason }))
                    Delete(path);
            }
            else
            {
                // Keep the original bytes and set the file aside where it
                // cannot be read again.
                File.Move(path, Path.ChangeExtension(path, RejectedSuffix), overwrite: true);
            }
            Prune();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cannot park it, so it will come up again — and the count still
            // says a delivery is outstanding, which it is.
        }

        // The message is set even when parking failed, so the pilot still hears of the refusal.
        using (_gate.EnterScope()) _lastRejection = Rejection(entry?.Report, reason);
        Recount();
    }

    /// <summary>
    /// Writes through a temporary and a rename, so a report that is half on
    /// disk when the power dies can never be mistaken for a complete one.
    /// </summary>
    private bool TryWrite(string path, QueuedFlight entry)
    {
        // The temporary shares the final name plus .tmp, so it never matches either queue suffix
        // and is never read as a report.
        string temp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(_directory);
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(entry, ApiClient.Json);

            using (FileStream stream = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Flushing to disk before the rename makes sure the renamed file holds the whole
                // report.
                stream.Flush(true);
            }
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return false;
        }
    }

    private static void Delete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void Recount()
    {
        int pending = Files(PendingSuffix).Length;
        int rejected = Files(RejectedSuffix).Length;
        using (_gate.EnterScope())
        {
            _pending = pending;
            // Rejected includes reports that only ever lived in memory this session.
            _rejected = rejected + _unsaved;
        }
    }

    /// <summary>
    /// What to say about the last refusal on the next start.
    /// </summary>
    private void RecallRejection()
    {
        try
        {
            // Files sorts by write time, so the last entry is the most recently parked report.
            var newest = Files(RejectedSuffix).LastOrDefault();
            if (newest is null) return;

            var entry = JsonSerializer.Deserialize<QueuedFlight>(File.ReadAllBytes(newest), ApiClient.Json);
            using (_gate.EnterScope()) _lastRejection = Rejection(entry?.Report, entry?.Rejection ?? "the portal refused it.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
    }

    private void Prune()
    {
        // Keep only the newest rejected files.
        var oldest = Files(RejectedSuffix);
        // Files sorts oldest first, so this loop deletes from the front; when there are 20 or
        // fewer files it does not run.
        for (int i = 0; i < oldest.Length - MaxRejected; i++) File.Delete(oldest[i]);
    }

    /// <summary>Queue files with the given suffix, oldest first — both listed and drained oldest first.</summary>
    private string[] Files(string suffix)
    {
        if (!Directory.Exists(_directory)) return [];
        // Ordered by last write time, so a report rewritten by a second Enqueue moves to the back
        // of the queue.
        return Directory.EnumerateFiles(_directory, "*" + suffix)
            .OrderBy(File.GetLastWriteTimeUtc)
            .ToArray();
    }

    private void Wake()
    {
        // A pending wake is as good as this one — one pump drains everything.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    private static string Rejection(CompleteFlightRequest? report, string reason) => report is null
        ? $"A finished flight could not be filed: {reason} Re-file it by hand on the portal."
        : $"{report.FlightNumber} {report.Departure} → {report.Arrival} was refused: {reason} Re-file it by hand on the portal.";

    /// <summary>A filesystem-safe rendering of the flight id, followed by a short hash of it.</summary>
    private string PathFor(string flightId, string suffix)
    {
        var safe = new StringBuilder(48);
        // The readable part is capped at 48 characters; the hash is taken over the whole id, so
        // ids sharing a 48-character prefix still get different names.
        foreach (char c in flightId[..Math.Min(flightId.Length, 48)])
            safe.Append(char.IsAsciiLetterOrDigit(c) ? c : '-');

        // Eight hex characters are the first 4 bytes of SHA-256 over the id.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(flightId)))[..8];
        return Path.Combine(_directory, $"{safe}-{hash}{suffix}");
    }
}
