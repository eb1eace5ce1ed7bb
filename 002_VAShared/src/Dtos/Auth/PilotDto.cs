/*
 * Pilot profile record with identity, role, status, unit preference and lifetime totals, plus a
 * computed hours figure.
 */
using VAShared.Enums;

namespace VAShared.Dtos.Auth;

/// <summary>
/// TotalHours rounds to one decimal, so 125 minutes gives 2.1.
/// </summary>
public sealed record PilotDto(
    Guid Id,
    string PilotId,
    string? DiscordUserId,
    string DisplayName,
    string? AvatarUrl,
    UserRole Role,
    UserStatus Status,
    string? Rank,
    string? HomeHub,
    string? CurrentIcao,
    string? Country,
    string? VatsimId,
    string? IvaoId,
    UnitSystem UnitSystem,
    bool PublicProfile,
    int TotalMinutes,
    int TotalFlights,
    DateTimeOffset CreatedAt)
{
    /// <summary>Lifetime hours, derived from the minute count.</summary>
    public double TotalHours => Math.Round(TotalMinutes / 60d, 1);
}
