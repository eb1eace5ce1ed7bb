using VAShared.Dtos.Auth;
using VAShared.Dtos.Pireps;

namespace VAShared.Dtos.Pilots;

/// <summary>Aggregate describing a pilot's public profile.</summary>
public sealed record PilotProfileDto(
    PilotDto Pilot,
    PilotStatsDto Stats,
    IReadOnlyList<PirepDto> RecentFlights,
    IReadOnlyList<FlownSectorDto> Sectors,
    IReadOnlyList<TypeHoursDto> TypeBreakdown,
    IReadOnlyList<AwardDto> Awards
);
