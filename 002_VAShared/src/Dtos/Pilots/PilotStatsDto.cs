/*
 * Carries a pilot's aggregate flight totals, with total hours derived from the stored minutes.
 */
namespace VAShared.Dtos.Pilots;

public sealed record PilotStatsDto(
    int TotalMinutes,
    int TotalFlights,
    long TotalPoints,
    int TotalDistanceNm,
    int DestinationsVisited,
    int? AverageLandingRate)
{
    /// <summary>
    /// Uses floating-point division so partial hours survive, e.g. 125 minutes gives 2.083, rounded
    /// to 2.1.
    /// </summary>
    public double TotalHours => Math.Round(TotalMinutes / 60.0, 1);
}
