/*
 * Pins the shared domain rules with table-driven cases: phase derivation on the ground and in the
 * air, touchdown-rate rounding, great-circle distance and bearing, block time, and pilot id
 * formatting. The static import lets Derive, Telemetry and TouchdownFpm be used unqualified.
 */
using VAShared.Domain;
using VAShared.Enums;
using static VAShared.Domain.FlightPhaseRules;

namespace VAShared.Tests;

public class DomainRulesTests
{
    /// <summary>
    /// On the ground the previous phase sets the direction. Moving after boarding is taxi-out, and
    /// moving after an approach is taxi-in. Stopping after taxi-out returns to boarding, stopping
    /// after taxi-in is arrived, and 1 kt after arriving is taxi-in again.
    /// </summary>
    [Theory]
    [InlineData(0.5, null, FlightPhase.Boarding)]
    [InlineData(5, FlightPhase.Boarding, FlightPhase.TaxiOut)]
    [InlineData(0.5, FlightPhase.TaxiOut, FlightPhase.Boarding)]
    [InlineData(5, FlightPhase.Approach, FlightPhase.TaxiIn)]
    [InlineData(0.5, FlightPhase.TaxiIn, FlightPhase.Arrived)]
    [InlineData(1, FlightPhase.Arrived, FlightPhase.TaxiIn)]
    public void Derive_tells_the_outbound_leg_from_the_inbound_on_the_ground(double groundspeedKts, FlightPhase? previous, FlightPhase expected)
    {
        Assert.Equal(expected, Derive(new Telemetry(true, groundspeedKts, 0, 0), previous));
    }

    /// <summary>
    /// Below 1000 ft AGL, a climb above 100 fpm is the take-off and anything else is the approach.
    /// From 1000 ft, the ±300 fpm band is cruise, with climb above it and descent below it.
    /// </summary>
    [Theory]
    [InlineData(999, 101, FlightPhase.Takeoff)]
    [InlineData(999, 100, FlightPhase.Approach)]
    [InlineData(1000, 301, FlightPhase.Climb)]
    [InlineData(1000, 300, FlightPhase.Cruise)]
    [InlineData(1000, -300, FlightPhase.Cruise)]
    [InlineData(1000, -301, FlightPhase.Descent)]
    public void Derive_reads_airborne_phases_from_height_and_vertical_speed(double aglFt, double verticalSpeedFpm, FlightPhase expected)
    {
        Assert.Equal(expected, Derive(new Telemetry(false, 250, verticalSpeedFpm, aglFt), FlightPhase.Cruise));
    }

    /// <summary>
    /// Zero and missing rates give null. Otherwise the magnitude is rounded and made negative:
    /// -612.4 gives -612 and 612.6 gives -613.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData(0.0, null)]
    [InlineData(-612.4, -612)]
    [InlineData(612.6, -613)]
    public void TouchdownFpm_is_a_negative_whole_rate_or_nothing(double? feetPerMinute, int? expected)
    {
        Assert.Equal(expected, TouchdownFpm(feetPerMinute));
    }

    [Fact]
    public void GeoMath_measures_great_circles_and_true_bearings()
    {
        var origin = new GeoMath.Point(0, 0);

        // One degree of arc is 2πR / 360 = 60.04 nm.
        Assert.Equal(60, GeoMath.DistanceNm(origin, new GeoMath.Point(1, 0)));
        // Ten degrees of longitude along the equator gives 600 nm.
        Assert.Equal(600, GeoMath.DistanceNm(new GeoMath.Point(0, 10), new GeoMath.Point(0, 20)));
        Assert.Equal(0, GeoMath.BearingDeg(origin, new GeoMath.Point(1, 0)));
        Assert.Equal(90, GeoMath.BearingDeg(origin, new GeoMath.Point(0, 1)));
        Assert.Equal(180, GeoMath.BearingDeg(origin, new GeoMath.Point(-1, 0)));
        Assert.Equal(270, GeoMath.BearingDeg(origin, new GeoMath.Point(0, -1)));
        // Block time is flight time plus 30 minutes: 450 nm at 450 kt is 60 + 30, and 100 nm at
        // 240 kt is 25 + 30.
        Assert.Equal(90, GeoMath.BlockMinutes(450, 450));
        Assert.Equal(55, GeoMath.BlockMinutes(100, 240));
    }

    [Fact]
    public void PilotIdFormat_round_trips_and_refuses_foreign_ids()
    {
        Assert.Equal("QRV0007", PilotIdFormat.Format(7));
        Assert.Equal("QRV12345", PilotIdFormat.Format(12345));
        Assert.True(PilotIdFormat.TryParse("qrv0007", out var sequence));
        Assert.Equal(7, sequence);
        Assert.False(PilotIdFormat.TryParse("ABC0007", out sequence));
        // A failed parse leaves the out value at 0.
        Assert.Equal(0, sequence);
        Assert.False(PilotIdFormat.TryParse("QRV-x", out _));
    }
}
