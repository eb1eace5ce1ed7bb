using VAShared.Enums;

namespace VAShared.Domain;

/// <summary>
/// Derives the flight phase from one telemetry sample.
///
/// Airborne above 1000 ft AGL, the vertical-speed thresholds form a band: climb above +300 fpm,
/// descent below -300 fpm, cruise in between. Below 1000 ft AGL a climb faster than +100 fpm is
/// takeoff and anything else is approach.
///
/// On the ground, the previous phase tells the outbound and inbound legs apart. With no previous
/// phase, or a previous phase of boarding or taxi out, a stopped aircraft is boarding and a moving
/// one is taxiing out. After any other phase, a stopped aircraft has arrived and a moving one is
/// taxiing in.
/// </summary>
public static class FlightPhaseRules
{
    public readonly record struct Telemetry(
        bool OnGround,
        double GroundspeedKts,
        double VerticalSpeedFpm,
        double AltitudeAglFt);

    public static FlightPhase Derive(Telemetry telemetry, FlightPhase? previous = null)
    {
        if (telemetry.OnGround)
        {
            // Below 1 kt counts as stopped, so slow creep from sensor noise still reads as
            // boarding or arrived.
            if (telemetry.GroundspeedKts < 1)
            {
                // Any previous phase other than none, boarding or taxi out counts as inbound,
                // including taxi in, arrived and every airborne phase.
                return previous is not (null or FlightPhase.Boarding or FlightPhase.TaxiOut)
                    ? FlightPhase.Arrived
                    : FlightPhase.Boarding;
            }

            return previous is not (null or FlightPhase.Boarding or FlightPhase.TaxiOut)
                ? FlightPhase.TaxiIn
                : FlightPhase.TaxiOut;
        }

        // Exactly 1000 ft AGL already falls under the climb, cruise and descent band.
        if (telemetry.AltitudeAglFt < 1000)
        {
            // Exactly +100 fpm and any descent or level flight below 1000 ft read as approach.
            return telemetry.VerticalSpeedFpm > 100 ? FlightPhase.Takeoff : FlightPhase.Approach;
        }

        // Exactly +300 or -300 fpm reads as cruise, since both comparisons are strict.
        return telemetry.VerticalSpeedFpm switch
        {
            > 300 => FlightPhase.Climb,
            < -300 => FlightPhase.Descent,
            _ => FlightPhase.Cruise
        };
    }

    /// <summary>The touchdown rate as a negative whole number of feet per minute, rounded from its absolute value. Null when the rate is missing or zero.</summary>
    public static int? TouchdownFpm(double? feetPerMinute) =>
        feetPerMinute is null or 0
            ? null
            : -(int)Math.Round(Math.Abs(feetPerMinute.Value));
}
