namespace VAShared.Domain.FlightAnalysis;

/// <summary>
/// Labels a flight's samples with the phase the flight was in at each one. Phases only move
/// forward, a boundary whose reading is missing is not crossed, and one sample may cross several
/// boundaries, since the recorder thins long flights.
/// </summary>
public static class AnalysisPhases
{
    /// <summary>
    /// The client's moving threshold: above it the aircraft has left the stand.
    /// </summary>
    private const double MovingKts = 3;
    /// <summary>
    /// The roll starts above 40 kt, so a fast taxi between 30 and 40 kt still counts as taxi out.
    /// </summary>
    private const double TakeOffRollKts = 40;
    private const double TaxiInKts = 30;
    private const double AccelerationAglFt = 35;
    private const double InitialClimbAglFt = 1500;
    private const double CruiseAglFt = 11000;
    /// <summary>
    /// The descent band of FlightPhaseRules.
    /// </summary>
    private const double DescendingFpm = -300;
    private const double InitialApproachMslFt = 10000;
    private const double InitialApproachAglFt = 8000;
    private const double FinalApproachAglFt = 1000;
    private const double LandingAglFt = 50;
    /// <summary>
    /// The N2 at or below which an engine counts as off, as the Engines Off checks use.
    /// </summary>
    private const double EnginesOffN2Percent = 5;

    /// <summary>
    /// Each sample in input order with its phase; never <see cref="AnalysisPhase.General"/>.
    /// </summary>
    public static IEnumerable<(SimSnapshot Snapshot, AnalysisPhase Phase)> Classify(IEnumerable<SimSnapshot> snapshots)
    {
        var phase = AnalysisPhase.PreDeparture;
        foreach (var snapshot in snapshots)
        {
            while (Next(phase, snapshot) is { } next) phase = next;
            yield return (snapshot, phase);
        }
    }

    /// <summary>
    /// The phase after <paramref name="phase"/> when this sample crosses its boundary, else null.
    /// Lifted comparisons are false for a null reading, so a missing reading never crosses.
    /// </summary>
    private static AnalysisPhase? Next(AnalysisPhase phase, SimSnapshot s) => phase switch
    {
        AnalysisPhase.PreDeparture when s.PushbackActive == true => AnalysisPhase.Pushback,
        AnalysisPhase.PreDeparture or AnalysisPhase.Pushback when s.PushbackActive == false && s.GroundSpeedKts > MovingKts
            => AnalysisPhase.TaxiOut,
        AnalysisPhase.TaxiOut when s.GroundSpeedKts > TakeOffRollKts => AnalysisPhase.TakeOff,
        AnalysisPhase.TakeOff when s.AltitudeAglFt >= AccelerationAglFt => AnalysisPhase.TakeOffAcceleration,
        AnalysisPhase.TakeOffAcceleration when s.AltitudeAglFt >= InitialClimbAglFt => AnalysisPhase.InitialClimb,
        AnalysisPhase.InitialClimb when s.AltitudeAglFt > CruiseAglFt => AnalysisPhase.Cruise,
        AnalysisPhase.InitialClimb or AnalysisPhase.Cruise
            when s.VerticalSpeedFpm < DescendingFpm && (s.AltitudeMslFt < InitialApproachMslFt || s.AltitudeAglFt < InitialApproachAglFt)
            => AnalysisPhase.InitialApproach,
        AnalysisPhase.InitialApproach when s.AltitudeAglFt < FinalApproachAglFt => AnalysisPhase.FinalApproach,
        AnalysisPhase.FinalApproach when s.AltitudeAglFt < LandingAglFt => AnalysisPhase.Landing,
        AnalysisPhase.Landing when s.OnGround == true && s.GroundSpeedKts < TaxiInKts => AnalysisPhase.TaxiIn,
        AnalysisPhase.TaxiIn when s.OnGround == true && s.MaxEngineN2Percent <= EnginesOffN2Percent => AnalysisPhase.Arrived,
        _ => null,
    };
}
