namespace VAShared.Dtos.Pilots;

/// <summary>
/// String-typed kind tags for awards.
/// </summary>
public static class AwardKinds
{
    /// <summary>
    /// These strings are compared as plain text, so changing one breaks matching against awards
    /// already stored with the old tag.
    /// </summary>
    public const string Destinations = "destinations";

    public const string Type = "type";

    public const string Milestone = "milestone";
}
