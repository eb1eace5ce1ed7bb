/*
 * Defines the flight report record returned to callers and the request used to accept or reject a
 * report, with a length limit on the reviewer's note.
 */
using System.ComponentModel.DataAnnotations;
using VAShared.Enums;

namespace VAShared.Dtos.Pireps;

/// <summary>
/// BlockMinutes and DistanceNm are stored values, not computed here from BlockOff, BlockOn or the
/// airports.
/// </summary>
public sealed record PirepDto(
    Guid Id,
    string PilotId,
    string DisplayName,
    string? FlightNumber,
    string Callsign,
    string AircraftIcao,
    string? Registration,
    string Departure,
    string Arrival,
    string? Alternate,
    string? Route,
    PirepSource Source,
    DateTimeOffset BlockOff,
    DateTimeOffset BlockOn,
    int BlockMinutes,
    int DistanceNm,
    int? LandingRate,
    int? FuelUsedKg,
    int? Pax,
    int? CargoKg,
    PirepStatus Status,
    string? Remarks,
    string? ReviewNote,
    int? Points,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ReviewedAt);

/// <summary>
/// Note may be null; when given, data-annotation validation rejects more than 1000 characters.
/// </summary>
public sealed record ReviewPirepRequest(
    bool Accept,
    [StringLength(1000)] string? Note);
