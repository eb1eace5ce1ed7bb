namespace VAShared.Dtos.Auth;

/// <summary>
/// Opens a sign-in: where the browser should return to, and the PKCE challenge the token
/// exchange must later answer.
/// </summary>
public sealed record LoginStartRequest(string RedirectUri, string CodeChallenge);

/// <summary>The page the pilot authorises on, and the one-shot state the code is parked against.</summary>
public sealed record LoginStartResponse(string AuthorizeUrl, string State);

/// <summary>The parked code; null until the pilot has authorised.</summary>
public sealed record LoginResultResponse(string? Code);

public sealed record TokenExchangeRequest(string Code, string CodeVerifier);

public sealed record RefreshRequest(string RefreshToken);
