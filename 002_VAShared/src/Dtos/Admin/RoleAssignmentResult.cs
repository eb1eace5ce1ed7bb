using VAShared.Dtos.Auth;

namespace VAShared.Dtos.Admin;

/// <summary>
/// Result of manually granting or removing a VA role from a pilot —
/// the updated pilot and whether the change was pushed to Discord.
/// </summary>
public record RoleAssignmentResult(PilotDto Pilot, bool PushedToDiscord);
