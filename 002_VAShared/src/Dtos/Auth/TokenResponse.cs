/*
 * Pairs an access token and its expiry with a refresh token and the pilot's profile.
 */
using VAShared.Enums;

namespace VAShared.Dtos.Auth;

public sealed record TokenResponse(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAt,
    string RefreshToken,
    PilotDto Pilot);
