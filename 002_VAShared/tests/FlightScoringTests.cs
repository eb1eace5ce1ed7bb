/*
 * Checks the flight scorer and the phase classifier it uses, on a complete stand-to-stand flight
 * built from a cold aircraft with one sample a minute. Some tests score the whole flight and
 * expect exactly the points an injected fault takes away. Others classify samples and compare each
 * phase, or evaluate a single check to show how its rule combines readings. Missing readings
 * appear throughout to show that an unknown reading never moves a phase boundary or earns points.
 */
using VAShared.Domain.FlightAnalysis;
using static VAShared.Domain.FlightAnalysis.AnalysisPhase;

namespace VAShared.Tests;

public class FlightScoringTests
{
    private static readonly DateTimeOffset Start = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>An aircraft cold and dark on its stand, every reading present.</summary>
    private static readonly SimSnapshot Stand = new()
    {
        PitchDeg = 0, BankDeg = 0, GForce = 1, OverspeedWarning = false, StallWarning = false,
        IndicatedAirspeedKts = 0, GroundSpeedKts = 0, VerticalSpeedFpm = 0, AltitudeMslFt = 100, AltitudeAglFt = 0,
        OnGround = true, GearPercentExtended = 1, FlapsPercent = 0, SpoilersPercent = 0, ParkingBrake = true,
        NavLight = false, BeaconLight = false, LandingLight = false, TaxiLight = false, StrobeLight = false,
        DoorsOpen = false, MaxEngineN2Percent = 0, TransponderCode = 4512, PushbackActive = false, ServiceCeilingFt = 41000,
    };

    /// <summary>A flight from stand to stand that does everything by the book, a minute a sample.</summary>
    private static List<SimSnapshot> BookFlight()
    {
        // Each later state is built from the one before with 'with', so only what changes between
        // phases is listed.
        var taxi = Stand with { ParkingBrake = false, NavLight = true, BeaconLight = true, MaxEngineN2Percent = 60, GroundSpeedKts = 15, FlapsPercent = 0.1, TaxiLight = true };
        var roll = taxi with { GroundSpeedKts = 120, IndicatedAirspeedKts = 120, LandingLight = true, StrobeLight = true, PitchDeg = 8 };
        var air = roll with { OnGround = false, TaxiLight = false, GearPercentExtended = 0, IndicatedAirspeedKts = 200, GroundSpeedKts = 200, VerticalSpeedFpm = 2000 };
        var approach = air with { VerticalSpeedFpm = -1500, AltitudeMslFt = 9000, AltitudeAglFt = 8900, LandingLight = true, FlapsPercent = 0.1, IndicatedAirspeedKts = 250 };
        var final = approach with { AltitudeMslFt = 900, AltitudeAglFt = 800, VerticalSpeedFpm = -700, FlapsPercent = 0.3, GearPercentExtended = 1, IndicatedAirspeedKts = 150 };
        var taxiIn = final with { OnGround = true, AltitudeMslFt = 100, AltitudeAglFt = 0, VerticalSpeedFpm = 0, GroundSpeedKts = 15, IndicatedAirspeedKts = 15, LandingLight = false, FlapsPercent = 0, TaxiLight = true };
        // Frames in order: four on stand, the push, taxi, the take-off roll, climb through 500, 5
        // 000 and 10 500 ft, level cruise, approach, final, the flare, touchdown, taxi-in, and the
        // stop on stand.
        SimSnapshot[] frames =
        [
            Stand, Stand, Stand, Stand,
            Stand with { PushbackActive = true, GroundSpeedKts = 2, NavLight = true, BeaconLight = true, ParkingBrake = false },
            taxi,
            roll,
            air with { AltitudeMslFt = 600, AltitudeAglFt = 500, FlapsPercent = 0.1 },
            air with { AltitudeMslFt = 5100, AltitudeAglFt = 5000, FlapsPercent = 0, LandingLight = false },
            air with { AltitudeMslFt = 10600, AltitudeAglFt = 10500, FlapsPercent = 0, LandingLight = false },
            air with { AltitudeMslFt = 30100, AltitudeAglFt = 30000, FlapsPercent = 0, LandingLight = false, VerticalSpeedFpm = 0 },
            approach,
            final,
            final with { AltitudeMslFt = 120, AltitudeAglFt = 20, VerticalSpeedFpm = -500 },
            final with { OnGround = true, AltitudeMslFt = 100, AltitudeAglFt = 0, VerticalSpeedFpm = -300, GroundSpeedKts = 100 },
            taxiIn,
            taxiIn with { GroundSpeedKts = 0, MaxEngineN2Percent = 0, ParkingBrake = true, TaxiLight = false, StrobeLight = false, SpoilersPercent = 0 },
        ];
        // Each frame's index becomes its minute after Start, giving a timeline without times
        // written by hand.
        return [.. frames.Select((frame, minute) => frame with { CapturedAt = Start.AddMinutes(minute) })];
    }

    [Fact]
    public void Scores_a_flight_from_stand_to_stand_phase_by_phase()
    {
        var flight = BookFlight();
        // One sample of the taxi out at 35 kt: still taxiing (the roll starts above 40 kt), over its 30 kt limit.
        flight.Insert(6, flight[5] with { GroundSpeedKts = 35, CapturedAt = flight[5].CapturedAt.AddSeconds(30) });

        var score = FlightScorer.Score(flight);

        // Every analysis phase appears once, in enum order, and only the 30-point taxi speed check
        // is lost.
        Assert.Equal(Enum.GetValues<AnalysisPhase>(), score.Phases.Select(phase => phase.Phase));
        Assert.Equal(FlightScorer.MaximumPoints, score.PointsPossible);
        Assert.Equal(FlightScorer.MaximumPoints - 30, score.PointsReceived);
        var taxiOut = score.Phases.Single(phase => phase.Phase == TaxiOut);
        var failed = Assert.Single(taxiOut.Checks, check => check.Outcome != CheckOutcome.Passed);
        Assert.Equal(("Ground Speed", CheckOutcome.Failed, 0, 30), (failed.Name, failed.Outcome, failed.PointsReceived, failed.PointsPossible));
        Assert.Equal(taxiOut.Checks.Sum(check => check.PointsPossible) - 30, taxiOut.PointsReceived);
    }

    [Fact]
    public void An_empty_flight_scores_nothing_possible()
    {
        // With no samples there are no phases, no possible points, and a score of 0.
        var score = FlightScorer.Score([]);

        Assert.Empty(score.Phases);
        Assert.Equal((0, 0, 0.0), (score.PointsReceived, score.PointsPossible, score.Score));
    }

    [Fact]
    public void Classify_labels_every_sample_of_the_flight_in_order()
    {
        var phases = AnalysisPhases.Classify(BookFlight()).Select(entry => entry.Phase);

        // The four stand frames stay pre-departure. The roll is take-off, and the 500 ft frame is
        // the acceleration. Both climb frames up to 10 500 ft are initial climb, and the flare and
        // the touchdown both count as landing.
        AnalysisPhase[] expected =
        [
            PreDeparture, PreDeparture, PreDeparture, PreDeparture, Pushback, TaxiOut, TakeOff, TakeOffAcceleration,
            InitialClimb, InitialClimb, Cruise, InitialApproach, FinalApproach, Landing, Landing, TaxiIn, Arrived,
        ];
        Assert.Equal(expected, phases);
    }

    /// <summary>One sample after the stand, and the phase it leaves the flight in.</summary>
    public static TheoryData<string, SimSnapshot, AnalysisPhase> Boundaries => new()
    {
        { "no pushback reading: stays on stand", Stand with { PushbackActive = null, GroundSpeedKts = 10 }, PreDeparture },
        { "ground speed missing: not crossed", Stand with { GroundSpeedKts = null }, PreDeparture },
        { "pushing at 4 kt: still under the tug", Stand with { PushbackActive = true, GroundSpeedKts = 4 }, Pushback },
        { "taxi under own power without a push", Stand with { GroundSpeedKts = 10 }, TaxiOut },
        { "fast taxi at 40 kt: not yet the roll", Stand with { GroundSpeedKts = 40 }, TaxiOut },
        { "sparse: first sample already at 2 000 ft", Stand with { OnGround = false, GroundSpeedKts = 200, AltitudeAglFt = 2000 }, InitialClimb },
        { "sparse: descending through 9 000 ft, never at cruise", Airborne(9000, -1000), InitialApproach },
        { "sparse: descending at 12 000 ft AGL", Airborne(12000, -1000), Cruise },
        { "at 9 000 ft in the -300 fpm band", Airborne(9000, -300), InitialClimb },
        { "descending, altitudes missing", Airborne(9000, -1000) with { AltitudeAglFt = 9000, AltitudeMslFt = null }, InitialClimb },
    };

    /// <summary>
    /// MSL is AGL plus 100 ft to match the stand's elevation, so the two altitude readings agree.
    /// </summary>
    private static SimSnapshot Airborne(double aglFt, double verticalSpeedFpm) => Stand with
    {
        OnGround = false, GroundSpeedKts = 250, AltitudeAglFt = aglFt, AltitudeMslFt = aglFt + 100, VerticalSpeedFpm = verticalSpeedFpm,
    };

    [Theory]
    [MemberData(nameof(Boundaries))]
    public void Classify_crosses_a_boundary_only_when_its_reading_says_so(string because, SimSnapshot sample, AnalysisPhase expected)
    {
        // Each case starts from the stand, so the phase reached comes only from the one sample.
        // For example, a descent at 12 000 ft stays cruise while one at 9 000 ft is the initial
        // approach, and 40 kt is still taxi because the roll begins above it.
        var (_, phase) = AnalysisPhases.Classify([Stand, sample]).Last();

        Assert.True(expected == phase, $"{because}: {phase}");
    }

    [Fact]
    public void Classify_moves_only_forward_and_needs_the_ground_and_slow_speed_after_landing()
    {
        var flight = BookFlight();
        // Index 13 is the flare frame at 20 ft, already in the landing phase.
        SimSnapshot landing = flight[13];
        SimSnapshot[] samples =
        [
            .. flight.Take(14),
            landing with { AltitudeAglFt = 3000 },                               // a climb after the flare does not go back
            landing with { OnGround = null, GroundSpeedKts = 10 },               // ground reading missing
            landing with { OnGround = true, GroundSpeedKts = 10, MaxEngineN2Percent = null },
            landing with { OnGround = true, GroundSpeedKts = 0, MaxEngineN2Percent = 5 },
        ];

        // Climbing back to 3 000 ft stays landing because phases never go back, and a missing
        // ground reading keeps landing too. On the ground at 10 kt is taxi-in even with N2
        // missing, and stopped with low N2 is arrived.
        var phases = AnalysisPhases.Classify(samples).Select(entry => entry.Phase).TakeLast(4);

        Assert.Equal([Landing, Landing, TaxiIn, Arrived], phases);
    }

    /// <summary>
    /// A 10-point taxi-light check in the taxi-out phase whose rule varies per test; the predicate
    /// returns the frame's nullable reading.
    /// </summary>
    private static FlightCheck Check(CheckRule rule) =>
        new(TaxiOut, "Taxi Light", 10, "Taxi light on", rule, (s, _) => s.TaxiLight);

    /// <summary>
    /// One frame a second, each carrying one taxi-light reading, with null as a missing reading.
    /// </summary>
    private static IEnumerable<SimSnapshot> Readings(params bool?[] readings) =>
        readings.Select((reading, second) => Stand with { TaxiLight = reading, CapturedAt = Start.AddSeconds(second) });

    [Theory]
    [InlineData(CheckRule.Always, CheckOutcome.Failed)]
    [InlineData(CheckRule.Ever, CheckOutcome.Passed)]
    [InlineData(CheckRule.OnEntry, CheckOutcome.Passed)]
    public void Against_combines_readings_by_its_rule_skipping_missing_ones(CheckRule rule, CheckOutcome expected)
    {
        // Readings null, on, off, on. Always fails because of the off, and Ever passes on any on.
        // OnEntry skips the missing first reading and judges the first real one, which is on.
        var result = Check(rule).Against(Readings(null, true, false, true), Start);

        Assert.Equal(expected, result.Outcome);
        Assert.Equal((expected == CheckOutcome.Passed ? 10 : 0, 10), (result.PointsReceived, result.PointsPossible));
    }

    [Fact]
    public void Against_judges_on_entry_by_the_first_reading_even_when_later_ones_pass()
    {
        // On entry looks only at the first reading, so a later on cannot rescue an initial off.
        Assert.Equal(CheckOutcome.Failed, Check(CheckRule.OnEntry).Against(Readings(false, true), Start).Outcome);
    }

    [Theory]
    [InlineData(CheckRule.Always)]
    [InlineData(CheckRule.Ever)]
    public void Against_is_unknown_and_worth_nothing_without_a_reading(CheckRule rule)
    {
        var result = Check(rule).Against(Readings(null, null), Start);

        // A check with no readings is unknown with zero possible points, so it neither costs nor
        // adds to the total.
        Assert.Equal((CheckOutcome.Unknown, 0, 0), (result.Outcome, result.PointsReceived, result.PointsPossible));
    }

    [Fact]
    public void Against_measures_elapsed_time_from_the_phase_start()
    {
        var ample = FlightScorer.Checks.Single(check => check.Name == "Ample Pre-Departure Time");
        var frames = new[] { Stand with { CapturedAt = Start.AddMinutes(10) }, Stand with { CapturedAt = Start.AddMinutes(12) } };

        // The frames span minutes 10 to 12. Counted from a phase start at 10 that is 2 minutes and
        // fails; from a start at 9 it is 3 minutes and passes.
        Assert.Equal(CheckOutcome.Failed, ample.Against(frames, Start.AddMinutes(10)).Outcome);
        Assert.Equal(CheckOutcome.Passed, ample.Against(frames, Start.AddMinutes(9)).Outcome);
    }
}
