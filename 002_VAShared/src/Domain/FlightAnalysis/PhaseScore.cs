/*
 * Carries one analysis phase's check results and point totals, and FlightScore holds a list of
 * these.
 */
namespace VAShared.Domain.FlightAnalysis;

public sealed record PhaseScore(
    AnalysisPhase                           Phase,
    IReadOnlyList<FlightCheckResult>        Checks,
    int                                     PointsReceived,
    int                                     PointsPossible);
