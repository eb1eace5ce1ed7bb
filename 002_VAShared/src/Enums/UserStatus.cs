/*
 * Three states; Pending is zero, so an unset status reads Pending.
 */
namespace VAShared.Enums;

public enum UserStatus
{
    Pending,
    Active,
    Suspended,
}
