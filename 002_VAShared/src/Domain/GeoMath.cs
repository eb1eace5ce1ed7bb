namespace VAShared.Domain;

/// <summary>
/// Great-circle distance and bearing, the latter true rather than magnetic.
/// </summary>
public static class GeoMath
{
    /// <summary>
    /// Mean earth radius in nautical miles, so the haversine result comes out in nautical miles
    /// directly.
    /// </summary>
    private const double EarthRadiusNm = 3440.065;

    public readonly record struct Point(double Lat, double Lon);

    private static double ToRadians(double degrees) => degrees * Math.PI / 180;

    public static int DistanceNm(Point from, Point to)
    {
        double dLat = ToRadians(to.Lat - from.Lat);
        double dLon = ToRadians(to.Lon - from.Lon);
        double a =
            Math.Pow(Math.Sin(dLat / 2), 2)
            + (Math.Cos(ToRadians(from.Lat)) * Math.Cos(ToRadians(to.Lat)) * Math.Pow(Math.Sin(dLon / 2), 2));
        // Halves round away from zero, so 120.5 nm reports as 121.
        return (int)Math.Round(2 * EarthRadiusNm * Math.Asin(Math.Sqrt(a)), MidpointRounding.AwayFromZero);
    }

    public static int BearingDeg(Point from, Point to)
    {
        double dLon = ToRadians(to.Lon - from.Lon);
        double fromLat = ToRadians(from.Lat);
        double toLat = ToRadians(to.Lat);
        double y = Math.Sin(dLon) * Math.Cos(toLat);
        double x = (Math.Cos(fromLat) * Math.Sin(toLat)) - (Math.Sin(fromLat) * Math.Cos(toLat) * Math.Cos(dLon));
        // Atan2 returns -180 to 180 degrees; adding 360 and taking the remainder maps -90 to 270.
        return (int)Math.Round(((Math.Atan2(y, x) * 180 / Math.PI) + 360) % 360, MidpointRounding.AwayFromZero);
    }

    /// <summary>Block time in minutes: the time to fly the distance at the cruise speed plus a fixed 30 minutes.</summary>
    public static int BlockMinutes(int distanceNm, int cruiseKts) =>
        (int)Math.Round((double)distanceNm / cruiseKts * 60, MidpointRounding.AwayFromZero)
        + 30;
}
