using System.ComponentModel.DataAnnotations;

namespace VAShared.Dtos.Pilots;

/// <summary>Country + network IDs the pilot edits on their own profile. An empty string passes validation.</summary>
public sealed record SaveProfileRequest
{
    /// <summary>
    /// Either letter case matches, so codes arrive as "de" as well as "DE".
    /// </summary>
    [RegularExpression(@"^$|^[A-Za-z]{2}$", ErrorMessage = "Must be a 2-letter country code")]
    public string? Country { get; init; }

    /// <summary>
    /// Leading zeros pass, so "007" is accepted as is.
    /// </summary>
    [RegularExpression(@"^$|^[0-9]{1,12}$", ErrorMessage = "Must be digits, up to 12")]
    public string? VatsimId { get; init; }

    [RegularExpression(@"^$|^[0-9]{1,12}$", ErrorMessage = "Must be digits, up to 12")]
    public string? IvaoId { get; init; }
}
