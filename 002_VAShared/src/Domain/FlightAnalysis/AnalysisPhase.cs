/*
 * Thirteen flight-analysis phases in declared order; General is zero, so it is the default.
 */
namespace VAShared.Domain.FlightAnalysis;

public enum AnalysisPhase
{
    General,

    PreDeparture,

    Pushback,

    TaxiOut,

    TakeOff,

    TakeOffAcceleration,

    InitialClimb,

    Cruise,

    InitialApproach,

    FinalApproach,

    Landing,

    TaxiIn,

    Arrived,
}
