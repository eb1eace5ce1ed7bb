using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using VAShared.Dtos.Auth;

namespace VAClient.Services;

/// <summary>
/// Signs the client in with Discord. The client never holds a Discord secret: it opens the
/// Discord authorise page in the user's browser, waits while Discord redirects that browser to our
/// own callback page, and then collects the secret-less code the server has parked against a
/// one-shot state.
/// </summary>
public sealed class DiscordLoginService
{
  private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);
  private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1.5);

  private readonly ApiClient _api;

  public DiscordLoginService(ApiClient api)
  {
    _api = api;
  }

  /// <summary>
  /// Runs the whole browser hand-off: creates a PKCE proof, opens the authorise page, and polls
  /// until the server holds the code for this state (or the attempt times out), then exchanges
  /// that code for tokens.
  /// </summary>
  public async Task<TokenResponse> SignInAsync(CancellationToken ct = default)
  {
    // The verifier stays in memory; only its challenge leaves now, and the exchange must present
    // this same verifier.
    var verifier = Pkce.CreateVerifier();
    var challenge = Pkce.CreateChallenge(verifier);

    var start = await _api.StartLoginAsync(redirectUri: string.Empty, challenge, ct);
    OpenBrowser(start.AuthorizeUrl);

    var code = await AwaitCodeAsync(start.State, ct);
    return await _api.ExchangeCodeAsync(code, verifier, ct);
  }

  /// <summary>
  /// Polls the deposit for this state until Discord's redirect has landed it, treating a transient
  /// network blip as "not yet" rather than a failure, and giving up once the time limit has passed.
  /// </summary>
  private async Task<string> AwaitCodeAsync(string state, CancellationToken ct)
  {
    var deadline = DateTimeOffset.UtcNow + Timeout;
    // At 3 minutes with 1.5-second waits this allows about 120 polls. The deadline is checked only
    // before each wait, so the last poll can finish slightly late.
    while (DateTimeOffset.UtcNow < deadline)
    {
      // The wait comes before each poll, including the first. A cancelled ct throws out of
      // Task.Delay and is not caught below, so cancelling ends the sign-in.
      await Task.Delay(PollInterval, ct);
      try
      {
        var code = await _api.PollLoginAsync(state, ct);
        // Null or empty means the redirect has not landed yet.
        if (!string.IsNullOrEmpty(code))
        {
          return code;
        }
      }
      catch (HttpRequestException)
      {
        // Keep polling: a dropped connection for a single poll should not abort a sign-in that
        // is otherwise proceeding.
      }
    }

    throw new ApiException("The sign-in took too long. Try again.");
  }

  /// <summary>Hands the authorise URL to the operating system's default browser.</summary>
  private static void OpenBrowser(string url)
  {
    try
    {
      if (OperatingSystem.IsWindows())
      {
        var info = new ProcessStartInfo(url) { UseShellExecute = true };
        // With shell execution, Process.Start may return null, hence the null-conditional.
        Process.Start(info)?.Dispose();
      }
      else if (OperatingSystem.IsMacOS())
      {
        Process.Start("open", url).Dispose();
      }
      else
      {
        Process.Start("xdg-open", url).Dispose();
      }
    }
    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
    {
      throw new ApiException("No web browser could be opened for the sign-in.");
    }
  }
}
