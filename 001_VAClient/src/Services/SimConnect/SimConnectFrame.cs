using System.Runtime.Versioning;
using VAShared.Domain.FlightAnalysis;

namespace VAClient.Services.SimConnect;

/// <summary>
/// The declared layout, read back by datum index. The setter fills a
/// contiguous <c>double[]</c> in exactly the order the datums were
/// declared in <see cref="SimConnectInterop.Numeric"/>.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SimConnectFrame
{
    /// <summary>
    /// Datum name to its index in the read-back frame.
    /// </summary>
    internal static readonly Dictionary<string, int> Layout = SimConnectInterop.Numeric
        .Select((variable, index) => (variable.Name, index))
        .ToDictionary(entry => entry.Name, entry => entry.index, StringComparer.Ordinal);

    /// <summary>Pushback states that count as pushback in progress.</summary>
    private static readonly double[] PushbackStates = [0, 1, 2];

    /// <summary>
    /// Below this fraction of full travel a door datum's bounciness is
    /// float noise; a settled door is 0 or 1 to within it.
    /// </summary>
    private const double Stowed = 0.01;

    /// <summary>
    /// The SimObject parameter-page default a sim that never sets
    /// design-cruise altitude reports — 1500 ft cruise is not a
    /// shipped configuration.
    /// </summary>
    private const double UnsetDesignCruiseAltFt = 1500;

    /// <summary>
    /// values must be the full frame in Numeric order, one double per datum. A shorter array throws
    /// IndexOutOfRangeException on the first missing index.
    /// </summary>
    internal static SimSnapshot ToSnapshot(double[] values, string title, DateTimeOffset capturedAt, double? serviceCeilingFt)
    {
        // The datum name is looked up by exact, ordinal match against the declared names. A name
        // that was not declared throws KeyNotFoundException.
        double Number(string name) => values[Layout[name]];
        // Booleans arrive as doubles, so 0.5 is the threshold for true and float noise near 0 or 1
        // reads correctly.
        bool Flag(string name) => Number(name) >= 0.5;
        // Normalised to 0–360.
        double Compass(string name)
        {
            // The C# remainder keeps the sign, so -90 % 360 is -90, which becomes 270. Likewise
            // 370 becomes 10.
            double degrees = Number(name) % 360;
            return degrees < 0 ? degrees + 360 : degrees;
        }
        double Across(int count, string prefix)
        {
            double max = 0;
            // Indexes are 1-based, matching the ":n" datum suffixes. A count of 0 yields 0.
            for (int i = 1; i <= count; i++) max = Math.Max(max, Number($"{prefix}:{i}"));
            return max;
        }
        double HeightAboveGround()
        {
            double agl = Number("PLANE ALT ABOVE GROUND MINUS CG");
            // A negative height above ground is treated as unusable, and MSL altitude minus ground
            // elevation, floored at 0, is used instead.
            return agl >= 0 ? agl : Math.Max(0, Number("PLANE ALTITUDE") - Number("GROUND ALTITUDE"));
        }
        bool AnyDoorOpen()
        {
            for (int i = 1; i <= SimConnectInterop.MaxInteractivePoints; i++)
                if (Number($"INTERACTIVE POINT OPEN:{i}") > Stowed) return true;
            return false;
        }
        int Squawk()
        {
            // BCO16 is four hex digits — each nibble is one digit of
            // the code as selected ("1200").
            int code = (int)Math.Round(Number("TRANSPONDER CODE:1"));
            // Each nibble of the BCD value is one decimal digit. For example 0x1200 (4608) gives
            // 1×1000 + 2×100 + 0 + 0 = 1200.
            return ((code >> 12) & 0xF) * 1000 + ((code >> 8) & 0xF) * 100
                 + ((code >> 4) & 0xF) * 10 + (code & 0xF);
        }
        bool IsPushing(bool ground, double speed) =>
            ground && speed > 0.2 && PushbackStates.Contains(Math.Round(Number("PUSHBACK STATE")));

        // The SimObject's parameter-page default leaks in only with no
        // ServiceCeilingFt: 1500 ft cruise is not a shipped
        // configuration, so it must not reach the ceiling filter.
        double? Ceiling() => serviceCeilingFt ?? (Number("DESIGN CRUISE ALT") > UnsetDesignCruiseAltFt ? Number("DESIGN CRUISE ALT") : null);

        // Casting truncates, and the result is clamped to 0..4 so the loops never read engine
        // datums that were not declared.
        int engineCount = Math.Clamp((int)Number("NUMBER OF ENGINES"), 0, SimConnectInterop.MaxEngines);
        bool onGround = Flag("SIM ON GROUND");
        // Read once and shared, so the pushback test and the snapshot use the same sample.
        double groundSpeedKts = Number("GROUND VELOCITY");
        return new SimSnapshot
        {
            CapturedAt = capturedAt,
            Latitude = Number("PLANE LATITUDE"),
            Longitude = Number("PLANE LONGITUDE"),
            // Pitch is negated at this seam.
            HeadingDegTrue = Compass("PLANE HEADING DEGREES TRUE"),
            HeadingDegMagnetic = Compass("PLANE HEADING DEGREES MAGNETIC"),
            PitchDeg = -Number("PLANE PITCH DEGREES"),
            BankDeg = Number("PLANE BANK DEGREES"),
            GForce = Number("G FORCE"),
            OverspeedWarning = Flag("OVERSPEED WARNING"),
            StallWarning = Flag("STALL WARNING"),
            IndicatedAirspeedKts = Number("AIRSPEED INDICATED"),
            GroundSpeedKts = groundSpeedKts,
            VerticalSpeedFpm = Number("VERTICAL SPEED"),
            AltitudeMslFt = Number("PLANE ALTITUDE"),
            AltitudeAglFt = HeightAboveGround(),
            OnGround = onGround,
            GearPercentExtended = Number("GEAR TOTAL PCT EXTENDED") / 100.0,
            FlapsPercent = Number("FLAPS HANDLE PERCENT"),
            SpoilersPercent = Flag("SPOILER AVAILABLE") ? Number("SPOILERS HANDLE POSITION") : null,
            ParkingBrake = Flag("BRAKE PARKING POSITION"),
            NavLight = Flag("LIGHT NAV"),
            BeaconLight = Flag("LIGHT BEACON"),
            LandingLight = Flag("LIGHT LANDING"),
            TaxiLight = Flag("LIGHT TAXI"),
            StrobeLight = Flag("LIGHT STROBE"),
            // The door signal: whether ANY door is away from stowed.
            DoorsOpen = AnyDoorOpen(),
            MaxEngineN2Percent = Across(engineCount, "TURB ENG N2"),
            MaxThrottlePercent = Across(engineCount, "GENERAL ENG THROTTLE LEVER POSITION"),
            TransponderCode = Squawk(),
            PushbackActive = IsPushing(onGround, groundSpeedKts),
            ServiceCeilingFt = Ceiling(),
            FuelTotalLb = Number("FUEL TOTAL QUANTITY WEIGHT"),
            AircraftTitle = title,
        };
    }
}
