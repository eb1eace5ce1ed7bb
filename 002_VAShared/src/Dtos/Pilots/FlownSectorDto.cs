namespace VAShared.Dtos.Pilots;

/// <summary>One departure→arrival leg with the number of flights flown on it.</summary>
public sealed record FlownSectorDto(string Departure, string Arrival, int Flights);
