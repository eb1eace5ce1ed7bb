/*
 * Pairs a Pirep identifier with its status as the reply to a completed flight.
 */
using VAShared.Enums;

namespace VAShared.Dtos.Acars;

public sealed record CompleteFlightResponse(Guid PirepId, PirepStatus Status);
