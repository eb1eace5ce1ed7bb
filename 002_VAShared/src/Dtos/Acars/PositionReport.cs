using System;
using System.ComponentModel.DataAnnotations;
using VAShared.Enums;

namespace VAShared.Dtos.Acars;

/// <summary>
/// One position update sent by a desktop ACARS client. Besides the live position it carries the
/// flight's identity (callsign, routing, aircraft).
/// </summary>
public sealed record PositionReportRequest
{
    // ── Identity ──

    /// <summary>
    /// Per-flight key. The client should generate it per flight and keep it constant across
    /// every report in that flight.
    /// </summary>
    [Required, StringLength(64)]
    public required string FlightId { get; init; }

    /// <summary>
    /// Two to twelve characters. Surrounding spaces count toward the length because nothing trims
    /// them.
    /// </summary>
    [Required, StringLength(12, MinimumLength = 2)]
    public required string Callsign { get; init; }

    /// <summary>
    /// Exactly four letters of either case. Digits, spaces or any other length fail, and the
    /// airport codes are not upper-cased here. Required rejects an empty or whitespace-only value,
    /// which the pattern alone would let through.
    /// </summary>
    [Required, RegularExpression("^[A-Za-z]{4}$")]
    public required string Departure { get; init; }

    [Required, RegularExpression("^[A-Za-z]{4}$")]
    public required string Arrival { get; init; }

    /// <summary>
    /// Only the length of two to six characters is checked, with no letter pattern like the airport
    /// codes use.
    /// </summary>
    [Required, StringLength(6, MinimumLength = 2)]
    public required string AircraftIcao { get; init; }

    /// <summary>
    /// Three to ten characters of any kind.
    /// </summary>
    [Required, StringLength(10, MinimumLength = 3)]
    public required string Registration { get; init; }

    // ── Live body (every report) ──

    /// <summary>Latitude in degrees (-90..90).</summary>
    [Range(-90, 90)]
    public required double Lat { get; init; }

    /// <summary>Longitude in degrees (-180..180).</summary>
    [Range(-180, 180)]
    public required double Lon { get; init; }

    /// <summary>Altitude in feet (-2000..70,000).</summary>
    [Range(-2000, 70_000)]
    public required int Altitude { get; init; }

    /// <summary>Altitude above ground level in feet (-500..70,000).</summary>
    [Range(-500, 70_000)]
    public required int AltitudeAgl { get; init; }

    /// <summary>Heading in degrees (0..360).</summary>
    [Range(0, 360)]
    public required int Heading { get; init; }

    /// <summary>Ground speed in knots (0..1200).</summary>
    [Range(0, 1200)]
    public required int Groundspeed { get; init; }

    /// <summary>Vertical speed in fpm (-20,000..20,000).</summary>
    [Range(-20_000, 20_000)]
    public required int VerticalSpeed { get; init; }

    /// <summary>Indicated airspeed in knots (0..1200), or null when the client doesn't supply it.</summary>
    [Range(0, 1200)]
    public int? Airspeed { get; init; }

    public required bool OnGround { get; init; }

    /// <summary>When the flight started.</summary>
    public required DateTimeOffset StartedAt { get; init; }
}

/// <summary>
/// Server's reply carrying the flight phase.
/// </summary>
public sealed record PositionReportResponse(FlightPhase Phase);
