namespace VAClient.Services;

using VAShared.Domain.FlightAnalysis;

/// <summary>
/// The state the tracker publishes after every tick.
/// </summary>
public sealed partial class AcarsTracker
{
    /// <summary>
    /// What the tracker holds now, with the position, altitudes, speeds and ground state of this
    /// tick's frame; all of those are empty without one.
    /// </summary>
    private AcarsState Snapshot(SimSnapshot? frame)
    {
        var booking = _booking;
        var outbox = _outbox.Status;
        return new AcarsState
        {
            SimConnected = frame is not null && simulator.IsConnected,
            Reporting = _loop is not null,
            FlightId = _flightId,
            Callsign = booking?.Callsign,
            Departure = booking?.Departure,
            Arrival = booking?.Arrival,
            Phase = _phase,
            Latitude = frame?.Latitude,
            Longitude = frame?.Longitude,
            AltitudeFt = Whole(frame?.AltitudeMslFt, -2000, 70000),
            AltitudeAglFt = Whole(frame?.AltitudeAglFt, -500, 70000),
            GroundspeedKts = Whole(frame?.GroundSpeedKts, 0, 1200),
            VerticalSpeedFpm = Whole(frame?.VerticalSpeedFpm, -20000, 20000),
            // Missing ground data counts as on the ground, as it does for the tick.
            OnGround = frame is not null && (frame.OnGround ?? true),
            BlockTime = _blockOff is { } blockOff ? DateTimeOffset.UtcNow - blockOff : null,
            TouchdownFpm = _touchdownFpm,
            LastError = _lastError,
            // Nothing possible, or nothing scored yet, shows no score rather than 0%.
            ScorePercent = _score is { PointsPossible: > 0 } score
                ? (int)Math.Round(100.0 * score.PointsReceived / score.PointsPossible)
                : null,
            LastFiled = outbox.LastFiled,
            LastRejection = outbox.LastRejection,
            QueuedReports = outbox.Pending,
            RejectedReports = outbox.Rejected,
        };
    }

    /// <summary>
    /// A reading as a whole number within the range a position report allows, or null when it is
    /// missing.
    /// </summary>
    private static int? Whole(double? value, int min, int max) =>
        value is { } reading ? PositionReports.Clamp(reading, min, max) : null;
}
