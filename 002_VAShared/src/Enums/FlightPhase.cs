/*
 * Nine phases in declared order, Boarding zero through Arrived eight.
 */
namespace VAShared.Enums;

public enum FlightPhase
{
    Boarding,
    TaxiOut,
    Takeoff,
    Climb,
    Cruise,
    Descent,
    Approach,
    TaxiIn,
    Arrived,
}
