namespace VAShared.Domain.FlightAnalysis;

/// <summary>
/// Totals are passed in, not summed from Phases. Score is 45/60 = 0.75, or 0 when nothing is
/// possible.
/// </summary>
public sealed record FlightScore(
    IReadOnlyList<PhaseScore> Phases,
    int PointsReceived,
    int PointsPossible)
{
    /// <summary>Ratio of received to possible points, computed from the values already stored.</summary>
    public double Score => PointsPossible != 0
        ? (double)PointsReceived / PointsPossible
        : 0.0;
}
