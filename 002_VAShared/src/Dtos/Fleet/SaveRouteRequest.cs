/*
 * Declares the admin's route form as a record whose data-annotation attributes validate each
 * field: length bounds on the flight number and aircraft type, and regular-expression patterns on
 * airports, days and departure time.
 */
using System.ComponentModel.DataAnnotations;

namespace VAShared.Dtos.Fleet;

// The admin's scheduled-route form.
public sealed record SaveRouteRequest
{
    /// <summary>
    /// Both bounds are inclusive, so "BA1" (3 characters) passes and a 9-character number fails.
    /// </summary>
    [Required, StringLength(8, MinimumLength = 3)]
    public required string FlightNumber { get; init; }

    /// <summary>
    /// Letters of either case match, so "egll" passes unchanged.
    /// </summary>
    [Required, RegularExpression("^[A-Za-z]{4}$", ErrorMessage = "Must be a 4-letter ICAO code")]
    public required string Departure { get; init; }

    [Required, RegularExpression("^[A-Za-z]{4}$", ErrorMessage = "Must be a 4-letter ICAO code")]
    public required string Arrival { get; init; }

    [Required, StringLength(6, MinimumLength = 2)]
    public required string AircraftIcao { get; init; }

    // digits 1-7, Monday first ("1234567" = daily, "135" = Mon/Wed/Fri).
    [RegularExpression("^[1-7]{1,7}$", ErrorMessage = "Days must be digits 1-7, Monday first")]
    public string Days { get; init; } = "1234567";

    // 24h, Zulu, HHMM.
    [Required, RegularExpression("^([01][0-9]|2[0-3])[0-5][0-9]$", ErrorMessage = "Must be a Zulu time as HHMM")]
    public required string DepTimeZ { get; init; }

    /// <summary>
    /// Takes true when an initializer leaves it unset.
    /// </summary>
    public bool Active { get; init; } = true;
}
