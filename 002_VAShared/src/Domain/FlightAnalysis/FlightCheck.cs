namespace VAShared.Domain.FlightAnalysis;

/// <summary>
/// One defined check for a flight's <see cref="AnalysisPhase"/>: the human-readable <see cref="Name"/>, the <see cref="Points"/> a fully
/// passing flight earns, the <see cref="Requirement"/> text shown in the report (e.g. "within 5° of ref (160) during take/landing roll"),
/// the pass <see cref="Rule"/>, and the telemetry <see cref="Sample"/>.
/// </summary>
public sealed record FlightCheck(AnalysisPhase Phase, string Name, int Points, string Requirement, CheckRule Rule, CheckSample Sample)
{
    /// <summary>Binds the check to one flight's phase window (<paramref name="phaseStart"/>), applying <see cref="Sample"/> frame by frame and combining with <see cref="Rule"/>.</summary>
    public FlightCheckResult Against(IEnumerable<SimSnapshot> frames, DateTimeOffset phaseStart)
    {
        // Stays null for no frames or all-null samples.
        var holds = default(bool?);
        foreach (var frame in frames)
        {
            // A null sample skips the frame without passing or failing it.
            if (Sample(frame, frame.CapturedAt - phaseStart) is not { } sampleHolds) continue;
            // Always ANDs readings and Ever ORs them; any other rule keeps the first reading. For
            // readings true, false, true: Always fails, Ever passes, first-reading passes.
            holds = Rule switch { CheckRule.Always => (holds ?? true) && sampleHolds, CheckRule.Ever => (holds ?? false) || sampleHolds, _ => holds ?? sampleHolds };
        }

        var outcome = holds is null ? CheckOutcome.Unknown : holds == true ? CheckOutcome.Passed : CheckOutcome.Failed;
        // Unknown scores 0 of 0 possible, so it never lowers the report's total.
        return new FlightCheckResult(Phase, Name, Requirement, outcome, outcome == CheckOutcome.Passed ? Points : 0, outcome == CheckOutcome.Unknown ? 0 : Points);
    }
}

/// <summary>One check evaluated against a flight: its <see cref="Outcome"/> plus every laid-out column of the report row (Phase, Name, Requirement, Points (received / possible) — received derived from <c>Outcome == Passed</c>, possible from <c>Outcome != Unknown</c>).</summary>
public sealed record FlightCheckResult(AnalysisPhase Phase, string Name, string Requirement, CheckOutcome Outcome, int PointsReceived, int PointsPossible);
