/*
 * Talks to the airline server over HTTP for the desktop client. It handles a code-challenge
 * sign-in (start, poll for a code, exchange it for tokens), then makes authorised calls for the
 * pilot profile, current booking, position reports and flight completion. The access token lives
 * only in a field, and the refresh token is also written to the TokenStore. An authorised call
 * that gets a 401 is retried once after a refresh, and refreshes run under a one-slot semaphore.
 * ReadAsync reads every response body and turns failures into ApiException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using VAShared.Dtos.Acars;
using VAShared.Dtos.Auth;
using VAShared.Dtos.Common;
using VAShared.Dtos.Fleet;

namespace VAClient.Services;

public sealed class ApiClient
{
    private const string BookingPath = "api/bookings/me";
    private const string PositionPath = "api/acars/report";
    private const string CompletePath = "api/acars/complete";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and the converter writes and
    /// reads enums by name rather than number.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private HttpClient _http;
    private TokenStore _tokenStore;
    /// <summary>
    /// One slot means only one refresh runs at a time, whether it enters through RefreshAsync or
    /// EnsureFreshTokenAsync. The semaphore is not reentrant, so RefreshCoreAsync must not call
    /// back into either of them.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate;
    private string? _accessToken;
    private string? _refreshToken;

    public ApiClient(HttpClient http, TokenStore tokenStore)
    {
        _http = http;
        _tokenStore = tokenStore;
        _refreshGate = new SemaphoreSlim(1, 1);
    }

    /// <summary>Null until a login or a restored session succeeds.</summary>
    public PilotDto? Pilot { get; private set; }
    public bool IsSignedIn => _accessToken is not null;
    /// <summary>
    /// True whenever the TokenStore holds something, even before this run has used it, so
    /// RefreshAsync can restore the session from it.
    /// </summary>
    public bool HasStoredSession => _tokenStore.Read() is not null;

    public async Task<LoginStartResponse> StartLoginAsync(string redirectUri, string codeChallenge, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/login/start",
            new LoginStartRequest(redirectUri, codeChallenge), Json, ct);
        return await ReadAsync<LoginStartResponse>(response, ct);
    }

    /// <summary>
    /// The login code once the pilot has completed authorisation, otherwise null.
    /// </summary>
    public async Task<string?> PollLoginAsync(string state, CancellationToken ct = default)
    {
        using var response = await _http.GetAsync($"api/auth/login/result?state={Uri.EscapeDataString(state)}", ct);
        var result = await ReadAsync<LoginResultResponse>(response, ct);
        // A successful response with a null Code means authorisation is still pending, so the
        // caller polls again.
        return result.Code;
    }

    public async Task<TokenResponse> ExchangeCodeAsync(string code, string codeVerifier, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/token",
            new TokenExchangeRequest(code, codeVerifier), Json, ct);
        var tokens = await ReadAsync<TokenResponse>(response, ct);
        Adopt(tokens);
        return tokens;
    }

    /// <summary>
    /// Refresh tokens rotate on every use, so two concurrent refreshes would use the same one.
    /// Always go through here, or through SendAuthorizedAsync which does.
    /// </summary>
    public async Task<TokenResponse?> RefreshAsync(CancellationToken ct = default)
    {
        await _refreshGate.WaitAsync(ct);
        try { return await RefreshCoreAsync(ct); }
        finally { _refreshGate.Release(); }
    }

    public async Task<PilotDto> GetMeAsync(CancellationToken ct = default)
    {
        // A factory is passed instead of a request because an HttpRequestMessage cannot be sent
        // twice, and SendAuthorizedAsync may resend after a refresh.
        using var response = await SendAuthorizedAsync(() => Request(HttpMethod.Get, "api/auth/me"), ct);
        var pilot = await ReadAsync<PilotDto>(response, ct);
        Pilot = pilot;
        return pilot;
    }

    public async Task<BookingDto?> GetMyBookingAsync(CancellationToken ct = default)
    {
        using var response = await SendAuthorizedAsync(() => Request(HttpMethod.Get, BookingPath), ct);

        // The server signals no current booking with 204 or 404. Both become null here instead of
        // an ApiException from ReadAsync.
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound) return null;
        return await ReadAsync<BookingDto>(response, ct);
    }

    public async Task<PositionReportResponse> PostPositionReportAsync(PositionReportRequest request, CancellationToken ct = default)
    {
        using var response = await SendAuthorizedAsync(() => Request(HttpMethod.Post, PositionPath, request), ct);
        return await ReadAsync<PositionReportResponse>(response, ct);
    }

    public async Task<CompleteFlightResponse> PostCompleteFlightAsync(CompleteFlightRequest request, CancellationToken ct = default)
    {
        using var response = await SendAuthorizedAsync(() => Request(HttpMethod.Post, CompletePath, request), ct);
        return await ReadAsync<CompleteFlightResponse>(response, ct);
    }

    public void SignOut()
    {
        _accessToken = null;
        _refreshToken = null;
        Pilot = null;
        _tokenStore.Clear();
    }

    private HttpRequestMessage Request<T>(HttpMethod method, string path, T body) =>
        new(method, path) { Content = JsonContent.Create(body, options: Json) };

    private HttpRequestMessage Request(HttpMethod method, string path) => new(method, path);

    private async Task<HttpResponseMessage> SendAuthorizedAsync(Func<HttpRequestMessage> build, CancellationToken ct)
    {
        // The token is captured before sending so EnsureFreshTokenAsync can tell whether a
        // concurrent refresh has already replaced it.
        var attempted = _accessToken;
        var response = await SendAsync(build(), ct);
        if (response.StatusCode != HttpStatusCode.Unauthorized) return response;

        // Only the retried response reaches the caller, who disposes it, so this 401 response must
        // be disposed here.
        response.Dispose();
        if (!await EnsureFreshTokenAsync(attempted, ct))
            throw new ApiException("Your session has expired. Sign in again.");

        // There is only one retry. A second 401 is returned as is, and ReadAsync turns it into an
        // ApiException.
        return await SendAsync(build(), ct);
    }

    private Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (_accessToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        return _http.SendAsync(request, ct);
    }

    private async Task<bool> EnsureFreshTokenAsync(string? staleAccessToken, CancellationToken ct)
    {
        await _refreshGate.WaitAsync(ct);
        try
        {
            // Another caller already refreshed while this one waited.
            if (staleAccessToken is not null && !string.Equals(_accessToken, staleAccessToken, StringComparison.Ordinal))
                return true;
            // A real refresh happens when the request went out without a token or the same token
            // is still current. True means new tokens were adopted.
            return await RefreshCoreAsync(ct) is not null;
        }
        finally { _refreshGate.Release(); }
    }

    private async Task<TokenResponse?> RefreshCoreAsync(CancellationToken ct)
    {
        // The in-memory token wins. The stored one is used when the session is being restored
        // after a restart.
        var refreshToken = _refreshToken ?? _tokenStore.Read();
        if (string.IsNullOrEmpty(refreshToken)) return null;

        using var response = await _http.PostAsJsonAsync("api/auth/refresh",
            new RefreshRequest(refreshToken), Json, ct);
        // A rejected refresh token ends the whole session, so SendAuthorizedAsync reports it as
        // expired. Any other failure throws from ReadAsync.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            SignOut();
            return null;
        }

        var tokens = await ReadAsync<TokenResponse>(response, ct);
        Adopt(tokens);
        return tokens;
    }

    private void Adopt(TokenResponse tokens)
    {
        _accessToken = tokens.AccessToken;
        _refreshToken = tokens.RefreshToken;
        Pilot = tokens.Pilot;
        // Saved on every adoption because the refresh token rotates, so the stored copy must
        // follow the latest one.
        _tokenStore.Save(tokens.RefreshToken);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct) where T : class
    {
        if (!response.IsSuccessStatusCode) throw await ToExceptionAsync(response, ct);

        // A body of JSON null deserialises to null and is rejected, so ReadAsync never returns
        // null.
        var result = await response.Content.ReadFromJsonAsync<T>(Json, ct);
        if (result is null) throw new ApiException("The server returned an empty response.");
        return result;
    }

    private static async Task<ApiException> ToExceptionAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ApiError>(Json, ct);
            if (error is not null && !string.IsNullOrWhiteSpace(error.Message))
                return new ApiException(error.Message, error.Errors, response.StatusCode);
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or NotSupportedException)
        {
        }

        // This fallback runs when the body is not a usable error. For example, a 503 with reason
        // Service Unavailable gives "The server returned 503 Service Unavailable."
        return new ApiException($"The server returned {(int)response.StatusCode} {response.ReasonPhrase}.", statusCode: response.StatusCode);
    }
}
