/*
 * Flight analysis results are carried as structured data rather than free text: a report holds
 * phases, each phase holds its checks and point totals, and the per-PIREP DTO adds a score, the
 * aircraft and simulator, flight times and the GPS track. DataAnnotations attributes set the
 * bounds that validation enforces.
 */
using System.ComponentModel.DataAnnotations;
using VAShared.Domain.FlightAnalysis;

namespace VAShared.Dtos.Analysis;

/// <summary>Eine Phase innerhalb der Analyse mit ihren Prüf-Items (strukturiert, i18n-fähig).</summary>
public sealed record AnalysisPhaseDto
{
    /// <summary>
    /// The required modifier makes every object initializer set this member.
    /// </summary>
    public required AnalysisPhase Phase { get; init; }

    [Required]
    [StringLength(60)]
    public required string Title { get; init; }

    [Required]
    [StringLength(300)]
    public required string Description { get; init; }

    /// <summary>
    /// Points are limited to 0 through 100,000, but only where DataAnnotations validation is run.
    /// </summary>
    [Range(0, 100_000)]
    public required int Received { get; init; }

    [Range(0, 100_000)]
    public required int Possible { get; init; }

    /// <summary>
    /// MaxLength on a list limits its element count to 64; Required rejects null, but an empty list
    /// passes.
    /// </summary>
    [Required]
    [MaxLength(64)]
    public required IReadOnlyList<AnalysisCheckDto> Checks { get; init; }
}

/// <summary>
/// Vollständige Flugdaten-Analyse, strukturiert statt Freitext.
/// </summary>
public sealed record FlightAnalysisReport
{
    /// <summary>
    /// A report may hold at most 16 phases.
    /// </summary>
    [Required]
    [MaxLength(16)]
    public required IReadOnlyList<AnalysisPhaseDto> Phases { get; init; }

    [Range(0, 100_000)]
    public required int PointsReceived { get; init; }

    [Range(0, 100_000)]
    public required int PointsPossible { get; init; }
}

/// <summary>Ein GPS-Trackpunkt fuer die Routen-Karte.</summary>
public sealed record TrackPointDto(
    DateTimeOffset Ts,
    double Lat,
    double Lon,
    int Altitude,
    int? GroundElevation,
    int Groundspeed,
    int? Airspeed);

/// <summary>
/// Vollstaendige Analyse + Flugweg pro PIREP.
/// </summary>
public sealed record FlightAnalysisDto(
    Guid PirepId,
    int ScorePercent,
    int PointsReceived,
    int PointsPossible,
    string Simulator,
    string FlownAircraft,
    int? RecordedMinutes,
    int? ScheduledMinutes,
    IReadOnlyList<AnalysisPhaseDto> Phases,
    IReadOnlyList<TrackPointDto> Track);
