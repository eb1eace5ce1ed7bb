// SimConnectFrame is marked for Windows, but decoding a frame is plain arithmetic that runs anywhere.
#pragma warning disable CA1416

using VAClient.Services;
using VAClient.Services.SimConnect;
using VAShared.Domain.FlightAnalysis;
using VAShared.Dtos.Fleet;

namespace VAClient.Tests;

/// <summary>
/// Checks the client's pure rules with a fixed clock so timestamps compare exactly: position-report
/// clamping, flight ids, recorder thinning and scoring, SimConnect frame decoding, and PKCE.
/// </summary>
public class ClientRulesTests : IsolatedTest
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void A_position_report_rounds_and_clamps_every_reading_to_what_the_portal_accepts()
    {
        // Every reading here is out of range, not a number, or missing, so each clamp is exercised
        // at once.
        var frame = new SimSnapshot
        {
            AltitudeMslFt = 99_999, AltitudeAglFt = -900, HeadingDegTrue = double.NaN, GroundSpeedKts = -5,
            VerticalSpeedFpm = 25_000.4, IndicatedAirspeedKts = null, OnGround = null,
        };

        var report = PositionReports.From("f1", Booking, frame, 51.5, -0.1, Now);

        // Traced: altitude 99 999 clamps to 70 000, AGL -900 to -500, a NaN heading to 0, a
        // negative ground speed to 0, and 25 000.4 fpm to 20 000; a missing airspeed stays
        // missing.
        Assert.Equal((70_000, -500, 0, 0, 20_000), (report.Altitude, report.AltitudeAgl, report.Heading, report.Groundspeed, report.VerticalSpeed));
        Assert.Null(report.Airspeed);
        // A missing ground state is reported as on the ground.
        Assert.True(report.OnGround);
        Assert.Equal(Now, report.StartedAt);
        // Airspeed is rounded to the nearest knot, so 250.6 becomes 251; a null start time is
        // accepted.
        Assert.Equal(251, PositionReports.From("f1", Booking, frame with { IndicatedAirspeedKts = 250.6 }, 0, 0, null).Airspeed);
    }

    [Fact]
    public void A_flight_id_is_the_same_for_one_booking_and_differs_for_another()
    {
        // The id is 32 lowercase hex characters. The callsign does not enter it, while the
        // registration and the booking expiry do.
        var id = PositionReports.FlightId(Booking);

        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(id, PositionReports.FlightId(Booking with { Callsign = "OTHER" }));
        Assert.NotEqual(id, PositionReports.FlightId(Booking with { Registration = "G-EUPJ" }));
        Assert.NotEqual(id, PositionReports.FlightId(Booking with { ExpiresAt = Booking.ExpiresAt.AddDays(1) }));
    }

    [Fact]
    public void The_recorder_halves_its_frames_at_the_budget_and_then_keeps_every_other_reading()
    {
        var recorder = new FlightRecorder();
        // Filling to the budget triggers a halving. With one frame a second from 0 to MaxFrames−1,
        // every other frame is left, so the kept span runs from 0 to MaxFrames−2 seconds.
        for (var second = 0; second < FlightRecorder.MaxFrames; second++)
            recorder.Add(new SimSnapshot { CapturedAt = Now.AddSeconds(second) });

        Assert.Equal(FlightRecorder.MaxFrames / 2, recorder.Count);
        Assert.Equal(TimeSpan.FromSeconds(FlightRecorder.MaxFrames - 2), recorder.Recorded);

        // After halving, only every other new reading is kept, so two more adds grow the count by
        // one.
        recorder.Add(new SimSnapshot { CapturedAt = Now.AddSeconds(FlightRecorder.MaxFrames) });
        recorder.Add(new SimSnapshot { CapturedAt = Now.AddSeconds(FlightRecorder.MaxFrames + 1) });
        Assert.Equal(FlightRecorder.MaxFrames / 2 + 1, recorder.Count);

        // After Clear the first frame is kept again.
        recorder.Clear();
        recorder.Add(new SimSnapshot { CapturedAt = Now });
        Assert.Equal(1, recorder.Count);
    }

    [Fact]
    public void The_recorder_scores_a_take_off_into_a_report_with_each_phase_in_words()
    {
        var recorder = new FlightRecorder();
        var stand = new SimSnapshot { CapturedAt = Now, OnGround = true, GroundSpeedKts = 0, PushbackActive = false, AltitudeAglFt = 0 };
        // Stand, slow taxi, a 130 kt roll, and lift-off at 400 ft, one minute apart.
        recorder.Add(stand);
        recorder.Add(stand with { CapturedAt = Now.AddMinutes(1), GroundSpeedKts = 12 });
        recorder.Add(stand with { CapturedAt = Now.AddMinutes(2), GroundSpeedKts = 130 });
        recorder.Add(stand with { CapturedAt = Now.AddMinutes(3), GroundSpeedKts = 160, OnGround = false, AltitudeAglFt = 400 });

        var report = recorder.Score();

        Assert.NotNull(report);
        // Phases are titled in words in flight order, after a general section, and only the phases
        // this flight reached appear.
        Assert.Equal(["General", "Pre-Departure", "Taxi Out", "Take-Off", "Take-Off Acceleration"], report.Phases.Select(phase => phase.Title));
        Assert.Contains(report.Phases.SelectMany(phase => phase.Checks), check => check.Id == "TakeOff.Pitch");
        // An empty recorder has nothing to score and returns null.
        Assert.Null(new FlightRecorder().Score());
    }

    /// <summary>
    /// Builds a raw frame the size of the numeric variable table. Each named value goes at the
    /// index the layout maps it to, and the rest stay at zero.
    /// </summary>
    private static double[] Frame(params (string Name, double Value)[] readings)
    {
        var values = new double[SimConnectInterop.Numeric.Length];
        foreach (var (name, value) in readings) values[SimConnectFrame.Layout[name]] = value;
        return values;
    }

    [Fact]
    public void A_simconnect_frame_decodes_the_squawk_attitude_doors_and_engines()
    {
        // Traced: the squawk arrives as hex digits, so 0x4512 reads as 4512. Pitch has its sign
        // flipped, and a heading of -90 wraps to 270. Gear 100 becomes a fraction of 1, and a door
        // half open counts as open. Only the two declared engines count, so N2 peaks at 62 rather
        // than 99.
        var snapshot = SimConnectFrame.ToSnapshot(Frame(
            ("TRANSPONDER CODE:1", 0x4512), ("PLANE PITCH DEGREES", 5), ("PLANE HEADING DEGREES TRUE", -90),
            ("PLANE ALT ABOVE GROUND MINUS CG", 1500), ("GEAR TOTAL PCT EXTENDED", 100), ("INTERACTIVE POINT OPEN:3", 0.5),
            ("NUMBER OF ENGINES", 2), ("TURB ENG N2:1", 60), ("TURB ENG N2:2", 62), ("TURB ENG N2:3", 99),
            ("SIM ON GROUND", 1), ("GROUND VELOCITY", 1), ("PUSHBACK STATE", 0), ("DESIGN CRUISE ALT", 37000)), "A320neo", Now, null);

        Assert.Equal(4512, snapshot.TransponderCode);
        Assert.Equal(-5, snapshot.PitchDeg);
        Assert.Equal(270, snapshot.HeadingDegTrue);
        Assert.Equal(1500, snapshot.AltitudeAglFt);
        Assert.Equal(1, snapshot.GearPercentExtended);
        Assert.True(snapshot.DoorsOpen);
        Assert.Equal(62, snapshot.MaxEngineN2Percent);
        // A pushback state of 0 counts as pushing; the state 3 in the next test does not.
        Assert.True(snapshot.PushbackActive);
        Assert.Equal(37000, snapshot.ServiceCeilingFt);
        // With no spoiler-availability reading, the spoiler position stays missing.
        Assert.Null(snapshot.SpoilersPercent);
        Assert.Equal(("A320neo", Now), (snapshot.AircraftTitle, snapshot.CapturedAt));
    }

    [Fact]
    public void A_simconnect_frame_falls_back_for_a_bad_height_an_unset_ceiling_and_a_settled_door()
    {
        var snapshot = SimConnectFrame.ToSnapshot(Frame(
            ("PLANE ALT ABOVE GROUND MINUS CG", -3), ("PLANE ALTITUDE", 1200), ("GROUND ALTITUDE", 1000),
            ("DESIGN CRUISE ALT", 1500), ("INTERACTIVE POINT OPEN:1", 0.005), ("PUSHBACK STATE", 3),
            ("SIM ON GROUND", 1), ("GROUND VELOCITY", 1), ("NUMBER OF ENGINES", 9), ("TURB ENG N2:4", 70),
            ("SPOILER AVAILABLE", 1), ("SPOILERS HANDLE POSITION", 0.4)), "", Now, null);

        // The AGL reading of -3 is discarded and replaced by plane altitude minus ground altitude:
        // 1200 − 1000 = 200.
        Assert.Equal(200, snapshot.AltitudeAglFt);
        // A design cruise altitude of 1500 is treated as unset, so there is no ceiling.
        Assert.Null(snapshot.ServiceCeilingFt);
        // A door open by 0.005 counts as closed.
        Assert.False(snapshot.DoorsOpen);
        Assert.False(snapshot.PushbackActive);
        // With an engine count of 9, the fourth engine's 70 % N2 still counts.
        Assert.Equal(70, snapshot.MaxEngineN2Percent);
        // The spoiler handle is read because the aircraft reports spoilers available.
        Assert.Equal(0.4, snapshot.SpoilersPercent);
        // Here the fallback gives 900 − 1000 = −100, which clamps to 0.
        Assert.Equal(0, SimConnectFrame.ToSnapshot(Frame(("PLANE ALT ABOVE GROUND MINUS CG", -3), ("PLANE ALTITUDE", 900), ("GROUND ALTITUDE", 1000)), "", Now, null).AltitudeAglFt);
        // A ceiling passed in by the caller, 41000, wins over the frame's 37000.
        Assert.Equal(41000, SimConnectFrame.ToSnapshot(Frame(("DESIGN CRUISE ALT", 37000)), "", Now, 41000).ServiceCeilingFt);
    }

    [Fact]
    public void Pkce_matches_the_rfc_7636_example_and_makes_url_safe_verifiers()
    {
        // A known verifier must hash to its fixed challenge, and new verifiers are 43 URL-safe
        // base64 characters.
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", Pkce.CreateChallenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
        Assert.Matches("^[A-Za-z0-9_-]{43}$", Pkce.CreateVerifier());
    }
}
