namespace VAClient.Services;

using VAShared.Enums;

/// <summary>
/// A point-in-time view of the ACARS link between the simulator and the API,
/// for the pilot's flight window to display.
/// </summary>
public sealed record AcarsState
{
    /// <summary>
    /// A fresh state with the simulator not connected and nothing reported.
    /// </summary>
    public static AcarsState Disconnected { get; } = new();

    /// <summary>
    /// Whether the simulator link is up and a position is being read.
    /// </summary>
    public bool SimConnected { get; init; }

    /// <summary>
    /// Whether the loop is still active, running or waiting to try again.
    /// </summary>
    public bool Reporting { get; init; }

    /// <summary>
    /// The flight the state belongs to.
    /// </summary>
    public string? FlightId { get; init; }

    /// <summary>
    /// The flight's callsign.
    /// </summary>
    public string? Callsign { get; init; }

    /// <summary>
    /// The departure ICAO.
    /// </summary>
    public string? Departure { get; init; }

    /// <summary>
    /// The arrival ICAO.
    /// </summary>
    public string? Arrival { get; init; }

    /// <summary>
    /// Where the flight is according to the API.
    /// </summary>
    public FlightPhase? Phase { get; init; }

    /// <summary>
    /// The current latitude, in degrees.
    /// </summary>
    public double? Latitude { get; init; }

    /// <summary>
    /// The current longitude, in degrees.
    /// </summary>
    public double? Longitude { get; init; }

    /// <summary>
    /// The pressure altitude, in feet.
    /// </summary>
    public int? AltitudeFt { get; init; }

    /// <summary>
    /// The height above ground, in feet.
    /// </summary>
    public int? AltitudeAglFt { get; init; }

    /// <summary>
    /// The speed over the ground, in knots.
    /// </summary>
    public int? GroundspeedKts { get; init; }

    /// <summary>
    /// The rate of climb, in feet a minute.
    /// </summary>
    public int? VerticalSpeedFpm { get; init; }

    /// <summary>
    /// Whether the aircraft is on the ground.
    /// </summary>
    public bool OnGround { get; init; }

    /// <summary>
    /// The recorded block time so far.
    /// </summary>
    public TimeSpan? BlockTime { get; init; }

    /// <summary>
    /// The touchdown rate, in feet a minute, taken at the first contact.
    /// </summary>
    public int? TouchdownFpm { get; init; }

    /// <summary>
    /// The reason the last report was refused, if one was.
    /// </summary>
    public string? LastError { get; init; }

    /// <summary>
    /// When the last position report was accepted.
    /// </summary>
    public string? LastFiled { get; init; }

    /// <summary>
    /// How many reports are queued for another attempt.
    /// </summary>
    public int QueuedReports { get; init; }

    /// <summary>
    /// How many reports were refused outright rather than retried.
    /// </summary>
    public int RejectedReports { get; init; }

    /// <summary>
    /// The last reason the API gave for refusing a flight completion.
    /// </summary>
    public string? LastRejection { get; init; }

    /// <summary>
    /// The flight score worked out from what has been flown.
    /// </summary>
    public int? ScorePercent { get; init; }
}
