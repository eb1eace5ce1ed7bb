/*
 * Scores a recorded flight by splitting its snapshots into phases with AnalysisPhases.Classify and
 * running a fixed table of checks against each phase's frames. Each check belongs to one phase and
 * pairs a rule (Always, Ever or OnEntry) with a per-snapshot sample that returns true, false, or
 * null when the data it needs is absent. Score collects frames per phase, adds a General group
 * holding every frame, and scores the groups in enum order. Phase and flight totals are sums of
 * the points received and possible from the individual check results.
 */
namespace VAShared.Domain.FlightAnalysis;

using System.Linq;

public static class FlightScorer
{
    /// <summary>
    /// Thresholds for percent-style readings: AtMost(x, Stowed) accepts 0.005 as stowed, while the
    /// exclusive AtLeast(x, Stowed) used for "deployed" needs more than 0.01, so exactly 0.01
    /// counts as stowed in both.
    /// </summary>
    private const double Stowed = 0.01;
    private const double Extended = 0.99;
    /// <summary>
    /// Compared with the TimeSpan passed as each sample's second argument; ScorePhase supplies the
    /// phase's first CapturedAt as the start that Against receives.
    /// </summary>
    private static readonly TimeSpan AmplePreDeparture = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Names repeat across phases (Flaps, Landing Light, Doors…), so a check is identified by phase
    /// and name together. A sample returns null when an input is missing: Max Service Ceiling needs
    /// both altitude and ceiling, and the InitialClimb landing-light check is null below 10 000 ft
    /// or with no altitude, so only samples at or above that height decide it.
    /// </summary>
    public static readonly IReadOnlyList<FlightCheck> Checks =
        [
            Always(AnalysisPhase.General, "Pitch Up", 70, "Pitch never more than +20°", (s, _) => AtMost(s.PitchDeg, 20)),
            Always(AnalysisPhase.General, "Pitch Down", 70, "Pitch never less than −20°", (s, _) => AtLeast(s.PitchDeg, -20)),
            Always(AnalysisPhase.General, "Bank", 100, "Bank never more than 35°", (s, _) => AtMost(Magnitude(s.BankDeg), 35)),
            Always(AnalysisPhase.General, "G-Force", 100, "Never more than 2G", (s, _) => AtMost(s.GForce, 2)),
            Always(AnalysisPhase.General, "Overspeed", 50, "Overspeed never indicated", (s, _) => Off(s.OverspeedWarning)),
            Always(AnalysisPhase.General, "Stall", 100, "Stall never indicated", (s, _) => Off(s.StallWarning)),
            Always(
                AnalysisPhase.General,
                "Max Service Ceiling",
                100,
                "Altitude never above the aircraft's design ceiling",
                (s, _) => s.AltitudeMslFt is { } altitude && s.ServiceCeilingFt is { } ceiling
                    ? altitude <= ceiling
                    : null),
            Ever(AnalysisPhase.PreDeparture, "Parking Brake", 70, "Parking brake set at the stand", (s, _) => s.ParkingBrake),
            Always(AnalysisPhase.PreDeparture, "Engines Off", 100, "Every engine off", (s, _) => AtMost(s.MaxEngineN2Percent, 5)),
            Always(AnalysisPhase.PreDeparture, "Flaps", 20, "Flaps up", (s, _) => AtMost(s.FlapsPercent, Stowed)),
            Always(AnalysisPhase.PreDeparture, "Spoilers", 40, "Spoilers stowed", (s, _) => AtMost(s.SpoilersPercent, Stowed)),
            Ever(AnalysisPhase.PreDeparture, "Ample Pre-Departure Time", 70, "Time taken at the stand before moving", (_, elapsed) => elapsed >= AmplePreDeparture),
            Ever(AnalysisPhase.Pushback, "Navigation Light", 20, "Navigation lights on", (s, _) => s.NavLight),
            Ever(AnalysisPhase.Pushback, "Beacon Light", 30, "Beacon on before the aircraft moves", (s, _) => s.BeaconLight),
            Always(AnalysisPhase.Pushback, "Doors", 10, "Doors closed", (s, _) => Off(s.DoorsOpen)),
            OnEntry(AnalysisPhase.Pushback, "Engines Off", 100, "Engines off when the push began", (s, _) => AtMost(s.MaxEngineN2Percent, 5)),
            Always(AnalysisPhase.TaxiOut, "Ground Speed", 30, "Never over 30 kt", (s, _) => AtMost(s.GroundSpeedKts, 30)),
            Ever(AnalysisPhase.TaxiOut, "Flaps", 20, "Flaps set for departure", (s, _) => AtLeast(s.FlapsPercent, Stowed, exclusive: true)),
            Ever(AnalysisPhase.TaxiOut, "Transponder", 20, "Transponder set to an IFR code", (s, _) => IfrSquawk(s.TransponderCode)),
            Ever(AnalysisPhase.TaxiOut, "Taxi Light", 10, "Taxi light on", (s, _) => s.TaxiLight),
            Ever(AnalysisPhase.TakeOff, "Landing Light", 10, "Landing lights on for the roll", (s, _) => s.LandingLight),
            Ever(AnalysisPhase.TakeOff, "Strobe Light", 20, "Strobes on for the roll", (s, _) => s.StrobeLight),
            Always(AnalysisPhase.TakeOff, "Pitch", 25, "Pitch never more than 15°", (s, _) => AtMost(s.PitchDeg, 15)),
            Ever(AnalysisPhase.TakeOffAcceleration, "Landing Gear", 75, "Gear retracted", (s, _) => AtMost(s.GearPercentExtended, Stowed)),
            Always(AnalysisPhase.TakeOffAcceleration, "Indicated Airspeed", 30, "Never over 250 kt", (s, _) => AtMost(s.IndicatedAirspeedKts, 250)),
            Ever(AnalysisPhase.InitialClimb, "Flaps", 30, "Flaps fully retracted", (s, _) => AtMost(s.FlapsPercent, Stowed)),
            Always(AnalysisPhase.InitialClimb, "Landing Light", 10, "Landing lights off before 10 000 ft", (s, _) => s.AltitudeMslFt is >= 10000
                ? Off(s.LandingLight)
                : null),
            Always(AnalysisPhase.Cruise, "Landing Gear", 40, "Gear up", (s, _) => AtMost(s.GearPercentExtended, Stowed)),
            Always(AnalysisPhase.Cruise, "Landing Light", 20, "Landing lights off", (s, _) => Off(s.LandingLight)),
            Always(AnalysisPhase.Cruise, "Flaps", 50, "Flaps stowed", (s, _) => AtMost(s.FlapsPercent, Stowed)),
            Always(AnalysisPhase.Cruise, "Doors", 10, "Doors closed", (s, _) => Off(s.DoorsOpen)),
            Always(AnalysisPhase.InitialApproach, "Pitch", 25, "Pitch never below −15°", (s, _) => AtLeast(s.PitchDeg, -15)),
            Ever(AnalysisPhase.InitialApproach, "Flaps", 20, "Flaps deployed", (s, _) => AtLeast(s.FlapsPercent, Stowed, exclusive: true)),
            Always(AnalysisPhase.InitialApproach, "Indicated Airspeed", 30, "Never over 280 kt", (s, _) => AtMost(s.IndicatedAirspeedKts, 280)),
            Ever(AnalysisPhase.InitialApproach, "Landing Light", 10, "Landing lights on", (s, _) => s.LandingLight),
            Always(AnalysisPhase.FinalApproach, "Pitch", 25, "Pitch never below −15°", (s, _) => AtLeast(s.PitchDeg, -15)),
            Ever(AnalysisPhase.FinalApproach, "Flaps", 20, "Flaps deployed", (s, _) => AtLeast(s.FlapsPercent, Stowed, exclusive: true)),
            Ever(AnalysisPhase.FinalApproach, "Landing Gear", 75, "Gear down", (s, _) => AtLeast(s.GearPercentExtended, Extended)),
            Always(AnalysisPhase.FinalApproach, "Spoilers", 40, "Spoilers stowed", (s, _) => AtMost(s.SpoilersPercent, Stowed)),
            Always(AnalysisPhase.FinalApproach, "Indicated Airspeed", 100, "Never over 250 kt", (s, _) => AtMost(s.IndicatedAirspeedKts, 250)),
            Always(AnalysisPhase.Landing, "Vertical Speed", 50, "Never worse than −1 000 fpm", (s, _) => AtLeast(s.VerticalSpeedFpm, -1000)),
            Ever(AnalysisPhase.TaxiIn, "Landing Light", 20, "Landing lights off after vacating", (s, _) => Off(s.LandingLight)),
            Always(AnalysisPhase.TaxiIn, "Ground Speed", 30, "Never over 30 kt", (s, _) => AtMost(s.GroundSpeedKts, 30)),
            Ever(AnalysisPhase.TaxiIn, "Flaps", 20, "Flaps retracted", (s, _) => AtMost(s.FlapsPercent, Stowed)),
            Ever(AnalysisPhase.TaxiIn, "Taxi Light", 10, "Taxi light on", (s, _) => s.TaxiLight),
            Ever(AnalysisPhase.Arrived, "Parking Brake", 100, "Parking brake set on stand", (s, _) => s.ParkingBrake),
            Ever(AnalysisPhase.Arrived, "Flaps", 20, "Flaps stowed", (s, _) => AtMost(s.FlapsPercent, Stowed)),
            Ever(AnalysisPhase.Arrived, "Spoilers", 40, "Spoilers stowed", (s, _) => AtMost(s.SpoilersPercent, Stowed)),
            Ever(AnalysisPhase.Arrived, "Taxi Light", 10, "Taxi light off", (s, _) => Off(s.TaxiLight)),
            Ever(AnalysisPhase.Arrived, "Strobe Light", 20, "Strobes off", (s, _) => Off(s.StrobeLight)),
        ];

    /// <summary>
    /// Sums every check in the table on each access, including checks for phases a given flight
    /// never reaches, so it can exceed a FlightScore's possible points.
    /// </summary>
    public static int MaximumPoints => Checks.Sum(check => check.Points);

    public static FlightScore Score(IEnumerable<SimSnapshot> snapshots)
    {
        var phaseFrames = new Dictionary<AnalysisPhase, List<SimSnapshot>>();
        var allFrames = new List<SimSnapshot>();

        // Pairs arrive in input order, and that order is kept in both allFrames and each phase
        // list, so frames[0] in ScorePhase is the first snapshot of that group.
        foreach (var (snapshot, phase) in AnalysisPhases.Classify(snapshots))
        {
            allFrames.Add(snapshot);
            // A phase list is created only when a snapshot is about to be added to it, so no
            // stored list is ever empty.
            if (!phaseFrames.TryGetValue(phase, out var frames))
            {
                phaseFrames[phase] = frames = [];
            }
            frames.Add(snapshot);
        }

        // With no snapshots there is nothing to score; returning here also keeps ScorePhase from
        // indexing an empty list.
        if (allFrames.Count == 0)
        {
            return new FlightScore(Array.Empty<PhaseScore>(), 0, 0);
        }

        // The General group is judged over the whole flight, not a single phase.
        phaseFrames[AnalysisPhase.General] = allFrames;

        // OrderBy uses the enum's numeric order, so phases appear in declaration order of
        // AnalysisPhase regardless of the order they were met in the flight.
        var phases = phaseFrames
            .OrderBy(entry => entry.Key)
            .Select(entry => ScorePhase(entry.Key, entry.Value))
            .ToList();

        return new FlightScore(
            phases,
            phases.Sum(phase => phase.PointsReceived),
            phases.Sum(phase => phase.PointsPossible));
    }

    /// <summary>
    /// Precondition: frames is non-empty, which Score guarantees. A phase with no checks in the
    /// table still yields a PhaseScore, with zero received and zero possible points.
    /// </summary>
    private static PhaseScore ScorePhase(AnalysisPhase phase, List<SimSnapshot> frames)
    {
        var start = frames[0].CapturedAt;
        var results = Checks
            .Where(check => check.Phase == phase)
            .Select(check => check.Against(frames, start))
            .ToList();

        return new PhaseScore(phase, results, results.Sum(result => result.PointsReceived), results.Sum(result => result.PointsPossible));
    }

    /// <summary>
    /// Always, Ever and OnEntry differ only in the CheckRule they attach; how each rule combines
    /// sample results is decided by FlightCheck.Against.
    /// </summary>
    private static FlightCheck Always(AnalysisPhase phase, string name, int points, string requirement, CheckSample sample)
        => new(phase, name, points, requirement, CheckRule.Always, sample);

    private static FlightCheck Ever(AnalysisPhase phase, string name, int points, string requirement, CheckSample sample)
        => new(phase, name, points, requirement, CheckRule.Ever, sample);

    private static FlightCheck OnEntry(AnalysisPhase phase, string name, int points, string requirement, CheckSample sample)
        => new(phase, name, points, requirement, CheckRule.OnEntry, sample);

    /// <summary>
    /// Null input gives null rather than false, so a missing reading is reported as unknown.
    /// Example: AtMost(20, 20) is true, AtMost(20.1, 20) false, AtMost(null, 20) null.
    /// </summary>
    private static bool? AtMost(double? value, double limit) => value is null ? null : value <= limit;

    /// <summary>
    /// exclusive turns the comparison into a strict one: AtLeast(0.01, 0.01) is true but
    /// AtLeast(0.01, 0.01, exclusive: true) is false.
    /// </summary>
    private static bool? AtLeast(double? value, double limit, bool exclusive = false)
        => value is null ? null : exclusive ? value > limit : value >= limit;

    /// <summary>
    /// Inverts a flag while keeping unknown: Off(true) is false, Off(false) true, Off(null) null.
    /// </summary>
    private static bool? Off(bool? flag) => flag is null ? null : !flag.Value;

    /// <summary>
    /// Lets one limit cover both bank directions: −40 becomes 40, which fails the 35° check, and
    /// −30 becomes 30, which passes.
    /// </summary>
    private static double? Magnitude(double? value) => value is null ? null : Math.Abs(value.Value);

    /// <summary>
    /// A squawk in the IFR range: a code from 1 to 7777 that is not one of the
    /// VFR codes 1200 and 7000. Unknown when no code is reported.
    /// </summary>
    private static bool? IfrSquawk(int? code) =>
        code is not { } squawk ? null : squawk is > 0 and <= 7777 && squawk != 1200 && squawk != 7000;
}
