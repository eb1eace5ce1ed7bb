namespace VAShared.Dtos.Common;

/// <summary>
/// The body of a refused request: a line to show, and the API's full text per field when the
/// request failed validation.
/// </summary>
public sealed record ApiError(string Message, IReadOnlyList<FieldError>? Errors = null);

/// <summary>One field's name and the API's full text for it.</summary>
public sealed record FieldError(string Field, string Message);
