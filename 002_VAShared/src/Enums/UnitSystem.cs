/*
 * Two unit systems; Metric is zero, so it is the default.
 */
namespace VAShared.Enums;

public enum UnitSystem
{
    Metric,
    Imperial,
}
