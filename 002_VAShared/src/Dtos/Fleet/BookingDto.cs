namespace VAShared.Dtos.Fleet;

// A dispatch booking: a flight on a route plus a concrete aircraft, held until ExpiresAt.
public sealed record BookingDto(
    string RouteId,       // PK of the Route being flown
    string FlightNumber,  // "BA123" – the Route's own ident
    string Callsign,      // "BAW20" – what you fly as
    string Departure,     // ICAO origin (from Route)
    string Arrival,       // ICAO destination (from Route)
    string Registration,  // the aircraft, e.g. "G-EUPH"
    string AircraftIcao,  // e.g. "B772"
    int DistanceNm,                     // from Route
    int BlockMinutes,                   // from Route
    DateTimeOffset ExpiresAt
);
