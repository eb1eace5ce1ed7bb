using VAShared.Enums;

namespace VAShared.Dtos.Admin;

/// <summary>Rolle zuweisen.</summary>
public sealed record AssignRoleRequest(UserRole Role);

/// <summary>Konto-Status setzen.</summary>
public sealed record SetStatusRequest(UserStatus Status);
