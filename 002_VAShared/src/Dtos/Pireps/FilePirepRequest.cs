using System;
using System.ComponentModel.DataAnnotations;

namespace VAShared.Dtos.Pireps;

/// <summary>Full payload to file a PIREP (after a flight actually happens).</summary>
public sealed record FilePirepRequest {
    /// <summary>Required; flight, registration, both airports, and both times must be known.</summary>
    [Required, StringLength(8, MinimumLength = 3)] public required string FlightNumber { get; init; }
    [Required, StringLength(10, MinimumLength = 3)] public required string Registration { get; init; }
    /// <summary>
    /// Lowercase passes, so "egll" is accepted as is.
    /// </summary>
    [Required, RegularExpression("^[A-Za-z]{4}$", ErrorMessage = "Must be a 4-letter ICAO code")] public required string Departure { get; init; }
    [Required, RegularExpression("^[A-Za-z]{4}$", ErrorMessage = "Must be a 4-letter ICAO code")] public required string Arrival { get; init; }
    /// <summary>
    /// Alternate is optional: the regex check passes null or empty, and only a given value must be
    /// four letters.
    /// </summary>
    [RegularExpression("^[A-Za-z]{4}$", ErrorMessage = "Must be a 4-letter ICAO code")] public string? Alternate { get; init; }
    /// <summary>Routing string as flown; optional since some users skip this.</summary>
    [StringLength(2000)] public string? Route { get; init; }
    public required DateTimeOffset BlockOff { get; init; }
    public required DateTimeOffset BlockOn { get; init; }
    /// <summary>
    /// Descent rate, so only zero or negative values pass; null skips the range check, like the
    /// other nullable figures below.
    /// </summary>
    [Range(-2000, 0)] public int? LandingRate { get; init; }
    [Range(0, 300_000)] public int? FuelUsedKg { get; init; }
    [Range(0, 900)] public int? Pax { get; init; }
    [Range(0, 150_000)] public int? CargoKg { get; init; }
    [StringLength(2000)] public string? Remarks { get; init; }
}
