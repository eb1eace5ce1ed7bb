/*
 * Describes one scored flight-analysis check, with validation limits on text lengths and score
 * values, and its outcome as a CheckOutcome enum value.
 */
using System.ComponentModel.DataAnnotations;
using VAShared.Domain.FlightAnalysis;

namespace VAShared.Dtos.Analysis;

public sealed record AnalysisCheckDto
{
    [Required, StringLength(80)]
    public required string Id { get; init; }

    [Required, StringLength(80)]
    public required string Title { get; init; }

    [Required, StringLength(300)]
    public required string Description { get; init; }

    [Range(0, 10_000)]
    public required int Received { get; init; }

    /// <summary>
    /// Received and Possible are each checked only against 0 through 10,000, not against each
    /// other.
    /// </summary>
    [Range(0, 10_000)]
    public required int Possible { get; init; }

    public required CheckOutcome Outcome { get; init; }
}
