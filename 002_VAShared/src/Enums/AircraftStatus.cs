/*
 * Three aircraft states; Active is zero, so it is the default.
 */
namespace VAShared.Enums;

public enum AircraftStatus
{
    Active,
    Stored,
    Maintenance,
}
