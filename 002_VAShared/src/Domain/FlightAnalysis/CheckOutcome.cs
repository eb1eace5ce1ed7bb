/*
 * Three outcomes; Unknown is zero, so an unset outcome reads Unknown.
 */
namespace VAShared.Domain.FlightAnalysis;

public enum CheckOutcome
{
    Unknown,
    Passed,
    Failed,
}
