using VAShared.Enums;

namespace VAShared.Dtos.Fleet;

// The now-playing board: one row per pilot in flight.
public sealed record LiveFlightDto(
    string PilotId,
    string DisplayName,
    string Callsign,
    string Departure,
    string Arrival,
    string AircraftIcao,
    string Registration,
    double Lat,
    double Lon,
    int Altitude,
    int Heading,
    int Groundspeed,
    int VerticalSpeed,
    bool OnGround,
    FlightPhase Phase,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt
);
