namespace VAShared.Dtos.Pilots;

/// <summary>An award or recognition shown on a pilot's profile.</summary>
public sealed record AwardDto(string Id, string Title, string? Description, string Kind, int? Value);
