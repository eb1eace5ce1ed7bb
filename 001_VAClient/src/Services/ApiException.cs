namespace VAClient.Services;

using System.Net;
using VAShared.Dtos.Common;

/// <summary>
/// A problem the API returned instead of working.
/// </summary>
public sealed class ApiException : Exception
{
    /// <param name="message">A line to show the pilot.</param>
    /// <param name="errors">The API's full text per field, when it returned field errors.</param>
    /// <param name="statusCode">The HTTP status the API returned, when there was one.</param>
    public ApiException(string message, IReadOnlyList<FieldError>? errors = null, HttpStatusCode? statusCode = null)
        : base(message)
    {
        // Never null, so callers can enumerate without a check. It is empty when the API gave no
        // field errors.
        Errors = errors ?? [];
        // Null when the request got no HTTP response.
        StatusCode = statusCode;
    }

    /// <summary>
    /// The API's full text per field for a rejected request.
    /// </summary>
    public IReadOnlyList<FieldError> Errors { get; }

    /// <summary>
    /// The HTTP status the API returned, or null when there was no response
    /// at all.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }
}
