/*
 * Carries the data sent when a flight is completed, as an immutable record whose init-only
 * properties can only be set when it is created. DataAnnotations attributes bound string lengths,
 * codes and numeric ranges, but they take effect only when a validator checks the object.
 */
using System.ComponentModel.DataAnnotations;
using VAShared.Dtos.Analysis;

namespace VAShared.Dtos.Acars;

public sealed record CompleteFlightRequest
{
    [Required, StringLength(64)]
    public required string FlightId { get; init; }

    [Required, StringLength(8, MinimumLength = 3)]
    public required string FlightNumber { get; init; }

    [Required, StringLength(12, MinimumLength = 2)]
    public required string Callsign { get; init; }

    [Required, StringLength(10, MinimumLength = 3)]
    public required string Registration { get; init; }

    /// <summary>
    /// Exactly four ASCII letters of either case: "EGLL" and "egll" pass, "EGL1" fails.
    /// </summary>
    [Required, RegularExpression(@"^[A-Za-z]{4}$")]
    public required string Departure { get; init; }

    [Required, RegularExpression(@"^[A-Za-z]{4}$")]
    public required string Arrival { get; init; }

    /// <summary>
    /// Optional: a null value skips the pattern check and passes.
    /// </summary>
    [RegularExpression(@"^[A-Za-z]{4}$")]
    public string? Alternate { get; init; }

    [StringLength(2000)]
    public string? Route { get; init; }

    public required DateTimeOffset BlockOff { get; init; }

    public required DateTimeOffset BlockOn { get; init; }

    /// <summary>
    /// Only zero or negative values pass, down to -2000.
    /// </summary>
    [Range(-2000, 0)]
    public int? LandingRate { get; init; }

    [Range(0, 300_000)]
    public int? FuelUsedKg { get; init; }

    [Range(0, 900)]
    public int? Pax { get; init; }

    [Range(0, 150_000)]
    public int? CargoKg { get; init; }

    [StringLength(2000)]
    public string? Remarks { get; init; }

    public FlightAnalysisReport? Analysis { get; init; }

    [StringLength(60)]
    public string? Simulator { get; init; }

    [StringLength(120)]
    public string? FlownAircraft { get; init; }

    /// <summary>
    /// Capped at 1440, the number of minutes in one day.
    /// </summary>
    [Range(0, 1440)]
    public int? RecordedMinutes { get; init; }
}
