/*
 * Immutable records carry fleet data (aircraft, scheduled routes, airports) plus a booking request
 * whose fields are length-checked by DataAnnotations when a validator runs.
 */
using System.ComponentModel.DataAnnotations;
using VAShared.Enums;

namespace VAShared.Dtos.Fleet;

public sealed record AircraftDto(
    string Registration,
    string Icao,
    string Name,
    string Family,
    int Pax,
    int CargoKg,
    int RangeNm,
    int CruiseKts,
    AircraftStatus Status,
    string CurrentIcao);

public sealed record FlightRouteDto(
    string Id,
    string FlightNumber,
    string Departure,
    string Arrival,
    string AircraftIcao,
    int DistanceNm,
    int BlockMinutes,
    string Days,
    string DepTimeZ,
    string ArrTimeZ);

public sealed record AirportDto(
    string Icao,
    string Iata,
    string Name,
    string City,
    string Country,
    double Lat,
    double Lon,
    int ElevationFt);

/// <summary>
/// The `required` modifier forces callers to set both properties at construction.
/// </summary>
public sealed record BookRouteRequest
{
    /// <summary>
    /// `Required` rejects null or blank values, and lengths outside 3–8 characters also fail, e.g.
    /// "AB" fails.
    /// </summary>
    [Required, StringLength(8, MinimumLength = 3)]
    public required string RouteId { get; init; }

    /// <summary>
    /// Registration accepts 3–10 characters.
    /// </summary>
    [Required, StringLength(10, MinimumLength = 3)]
    public required string Registration { get; init; }
}
