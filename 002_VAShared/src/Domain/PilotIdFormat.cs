/*
 * Builds pilot ids from a prefix and padded sequence number, and parses them back.
 */
namespace VAShared.Domain;

/// <summary>
/// The fixed-width pilot-id string and its round-trip.
/// </summary>
public static class PilotIdFormat
{
    public const string Prefix = "QRV";

    /// <summary>
    /// For example, 7 gives QRV0007.
    /// </summary>
    public static string Format(int sequence) => $"{Prefix}{sequence:D4}";

    public static bool TryParse(string pilotId, out int sequence)
    {
        // Needed when a missing prefix skips int.TryParse.
        sequence = 0;
        return pilotId.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(pilotId.AsSpan(Prefix.Length), out sequence);
    }
}
