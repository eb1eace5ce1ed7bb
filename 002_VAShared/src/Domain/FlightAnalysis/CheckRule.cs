/*
 * Three rule kinds; Always is zero, so it is the default.
 */
namespace VAShared.Domain.FlightAnalysis;

public enum CheckRule
{
    Always,

    Ever,

    OnEntry,
}
