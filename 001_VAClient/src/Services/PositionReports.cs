using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using VAShared.Domain.FlightAnalysis;
using VAShared.Dtos.Acars;
using VAShared.Dtos.Fleet;

namespace VAClient.Services;

/// <summary>
/// Builds the position-report payload from a booking and a simulator reading.
/// </summary>
internal static class PositionReports
{
    /// <summary>
    /// The identity every report in one flight carries, derived from the
    /// booking's route, registration and expiry.
    /// </summary>
    internal static string FlightId(BookingDto booking)
    {
        // Invariant culture keeps the formatted text, and so the id, identical on every machine.
        byte[] bytes = Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture,
            $"{booking.RouteId}|{booking.Registration}|{booking.ExpiresAt.UtcTicks}"));

        // Only the first 16 bytes of the hash are used, as 32 lowercase hex characters; the same
        // booking always gives the same id.
        return Convert.ToHexString(SHA256.HashData(bytes))[..32].ToLowerInvariant();
    }

    /// <summary>
    /// Builds the payload. Numbers are rounded and clamped so an unreadable
    /// simulator value can never yield an overflowed int on the server; a
    /// missing airspeed is left out.
    /// </summary>
    public static PositionReportRequest From(
        string flightId,
        BookingDto booking,
        SimSnapshot frame,
        double latitude,
        double longitude,
        DateTimeOffset? blockOff)
    {
        return new PositionReportRequest
        {
            FlightId = flightId,
            Callsign = booking.Callsign,
            Departure = booking.Departure,
            Arrival = booking.Arrival,
            AircraftIcao = booking.AircraftIcao,
            Registration = booking.Registration,
            Lat = latitude,
            Lon = longitude,
            Altitude = Clamp(frame.AltitudeMslFt ?? 0, -2000, 70000),
            AltitudeAgl = Clamp(frame.AltitudeAglFt ?? 0, -500, 70000),
            Heading = Clamp(frame.HeadingDegTrue ?? 0, 0, 360),
            Groundspeed = Clamp(frame.GroundSpeedKts ?? 0, 0, 1200),
            Airspeed = frame.IndicatedAirspeedKts is { } ias ? Clamp(ias, 0, 1200) : null,
            VerticalSpeed = Clamp(frame.VerticalSpeedFpm ?? 0, -20000, 20000),
            OnGround = frame.OnGround ?? true,
            StartedAt = blockOff ?? DateTimeOffset.UtcNow,
        };
    }

    // ----------------------------------------------------------- Internals

    internal static int Clamp(double value, int min, int max)
    {
        // NaN and infinities clamp to the minimum, so an unreadable heading becomes 0 and an
        // altitude −2 000.
        if (!double.IsFinite(value)) return min;
        // Rounding happens before the clamp, so the cast to int is always in range.
        return (int)Math.Clamp(Math.Round(value), min, max);
    }
}
