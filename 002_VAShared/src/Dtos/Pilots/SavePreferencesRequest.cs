using VAShared.Enums;

namespace VAShared.Dtos.Pilots;

/// <summary>Privacy + unit-system settings the pilot edits themselves.</summary>
public sealed record SavePreferencesRequest
{
    /// <summary>
    /// These defaults apply when the JSON body omits a field.
    /// </summary>
    public UnitSystem UnitSystem { get; init; } = UnitSystem.Metric;
    public bool PublicProfile { get; init; } = true;
}
