namespace VAShared.Dtos.Pilots;

/// <summary>Block time flown for a single aircraft type.</summary>
public sealed record TypeHoursDto(string Icao, string? Name, int Minutes, int Flights);
