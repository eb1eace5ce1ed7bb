/*
 * Three roles; Pilot is zero, so an unset role reads Pilot.
 */
namespace VAShared.Enums;

public enum UserRole
{
    Pilot,
    Staff,
    Admin,
}
