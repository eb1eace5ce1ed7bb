/*
 * Runs a small script over the shared library and prints each result. It computes the great-circle
 * distance, bearing and block time between two airports, formats and parses pilot ids, derives
 * live phases over a sequence of telemetry samples, and scores a short departure. Nothing is
 * stored. The #:project directive lets the file run on its own against the library project.
 */
#:project src/VAShared.csproj
// An example of the library's calls, with made-up input: `dotnet run 002_VAShared/example.cs`.
using VAShared.Domain;
using VAShared.Domain.FlightAnalysis;
using VAShared.Enums;

GeoMath.Point heathrow = new(51.4700, -0.4543), charlesDeGaulle = new(49.0097, 2.5479);
// Distance comes back in whole nautical miles.
int distanceNm = GeoMath.DistanceNm(heathrow, charlesDeGaulle);
// Block time is the time at the given speed plus 30 minutes; the domain tests show 450 nm at 450
// kt giving 90.
Console.WriteLine($"EGLL -> LFPG: {distanceNm} nm, bearing {GeoMath.BearingDeg(heathrow, charlesDeGaulle)}°, block {GeoMath.BlockMinutes(distanceNm, 450)} min at 450 kt");

Console.WriteLine($"Pilot number 7 is {PilotIdFormat.Format(7)}");
foreach (var typed in new[] { "qrv0042", "ABC123" })
    Console.WriteLine(PilotIdFormat.TryParse(typed, out int sequence) ? $"{typed} parses to {sequence}" : $"{typed} is not a pilot id");

FlightPhase? phase = null;
// Each sample is ground state, ground speed, vertical speed, and height above ground.
FlightPhaseRules.Telemetry[] samples = [new(true, 0, 0, 0), new(true, 15, 0, 0), new(false, 160, 1800, 400), new(false, 280, 2000, 6000), new(true, 12, 0, 0), new(true, 0, 0, 0)];
foreach (var sample in samples)
    Console.WriteLine($"{sample} -> {phase = FlightPhaseRules.Derive(sample, phase)}");
// The rate is reported negative and rounded, so this prints -153.
Console.WriteLine($"A touchdown at 152.6 fpm down reports as {FlightPhaseRules.TouchdownFpm(152.6)} fpm");

var t0 = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);
var stand = new SimSnapshot { CapturedAt = t0, OnGround = true, GroundSpeedKts = 0, PushbackActive = false, ParkingBrake = true, MaxEngineN2Percent = 0, FlapsPercent = 0, SpoilersPercent = 0, DoorsOpen = false, PitchDeg = 0, BankDeg = 0, GForce = 1 };
// Each frame is built from the stand with 'with', so readings not listed carry over unchanged.
SimSnapshot[] flight = [stand, stand with { CapturedAt = t0.AddMinutes(4) },
    stand with { CapturedAt = t0.AddMinutes(5), PushbackActive = true, ParkingBrake = false, NavLight = true, BeaconLight = true },
    stand with { CapturedAt = t0.AddMinutes(9), GroundSpeedKts = 15, MaxEngineN2Percent = 60, FlapsPercent = 0.25, TransponderCode = 4521, TaxiLight = true },
    stand with { CapturedAt = t0.AddMinutes(15), GroundSpeedKts = 80, MaxEngineN2Percent = 95, FlapsPercent = 0.25, LandingLight = true, StrobeLight = false, PitchDeg = 3 }];
var score = FlightScorer.Score(flight);
foreach (var phaseScore in score.Phases)
    Console.WriteLine($"{phaseScore.Phase}: {phaseScore.PointsReceived}/{phaseScore.PointsPossible}");
Console.WriteLine($"Total: {score.PointsReceived}/{score.PointsPossible} ({score.Score:P0})");
