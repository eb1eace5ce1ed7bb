namespace VAShared.Domain.FlightAnalysis;

/// <summary>
/// Per-tick snapshot of sim variables.
/// </summary>
public sealed record SimSnapshot
{
    /// <summary>
    /// CapturedAt is the only reading that cannot be null, so every snapshot has a time. If it is
    /// left unset it holds default(DateTimeOffset). Every other reading is nullable, so a missing
    /// value stays distinct from a real zero or false.
    /// </summary>
    public DateTimeOffset CapturedAt { get; init; }

    // Position
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }

    // Attitude / motion
    public double? HeadingDegTrue { get; init; }
    public double? HeadingDegMagnetic { get; init; }
    public double? PitchDeg { get; init; }
    public double? BankDeg { get; init; }
    public double? GForce { get; init; }

    // Warning indicators
    public bool? OverspeedWarning { get; init; }
    public bool? StallWarning { get; init; }

    // Airspeed / altitude / vertical
    public double? IndicatedAirspeedKts { get; init; }
    public double? GroundSpeedKts { get; init; }
    public double? VerticalSpeedFpm { get; init; }
    public double? AltitudeMslFt { get; init; }
    public double? AltitudeAglFt { get; init; }
    public bool? OnGround { get; init; }

    // Control surfaces / configuration
    public double? GearPercentExtended { get; init; }
    public double? FlapsPercent { get; init; }
    public double? SpoilersPercent { get; init; }
    public bool? ParkingBrake { get; init; }

    // Lights
    public bool? NavLight { get; init; }
    public bool? BeaconLight { get; init; }
    public bool? LandingLight { get; init; }
    public bool? TaxiLight { get; init; }
    public bool? StrobeLight { get; init; }

    // Doors / cabin
    /// <summary>
    /// True when at least one door is open.
    /// </summary>
    public bool? DoorsOpen { get; init; }

    // Engines — engine count differs by type, so these are the max reading
    // across all engines; in single-engine aircraft they're the same as the
    // Number 1 reading.
    /// <summary>
    /// Maximum percent N2 across the airframe's engines.
    /// </summary>
    public double? MaxEngineN2Percent { get; init; }

    /// <summary>
    /// Maximum throttle-lever percent across all engines.
    /// </summary>
    public double? MaxThrottlePercent { get; init; }

    // VATSIM-relevant radio settings
    public int? TransponderCode { get; init; }

    // Realism-policy telemetry
    /// <summary>True while a pushback / towing operation is active.</summary>
    public bool? PushbackActive { get; init; }

    // Realism / airframe context
    /// <summary>
    /// Service ceiling of the aircraft in feet.
    /// </summary>
    public double? ServiceCeilingFt { get; init; }

    /// <summary>
    /// Total fuel onboard in pounds at the moment of capture.
    /// </summary>
    public double? FuelTotalLb { get; init; }

    /// <summary>
    /// Record equality compares every property, including this string by ordinal value. Two
    /// snapshots that differ only in title, or in title casing, are therefore not equal.
    /// </summary>
    public string? AircraftTitle { get; init; }
}
