/*
 * Exercises the client's jobs end to end against an in-memory portal. Each test builds the real
 * services and view models the way the window does, answers HTTP requests by path and body, and
 * checks both what the client shows and what it sent. Requests are recorded in order with their
 * route and body, so tests can assert the exact sequence of calls. Background work such as
 * tracking or the outbox is awaited through events, polling or short delays, and tracking is
 * stopped before a test ends.
 */
using System.Net;
using System.Text.Json;
using VAClient.Services;
using VAClient.ViewModels;
using VAShared.Domain.FlightAnalysis;
using VAShared.Dtos.Acars;
using VAShared.Dtos.Auth;
using VAShared.Dtos.Common;
using VAShared.Enums;

namespace VAClient.Tests;

/// <summary>One test a job of the client, through its own classes joined as the program joins them.</summary>
public class ClientJobTests : IsolatedTest
{
    /// <summary>
    /// A frame taxiing at 10 kt, heading 270, on the ground; tests reuse it as a moving aircraft or
    /// vary it with 'with'.
    /// </summary>
    private static readonly SimSnapshot Taxiing = new()
    {
        CapturedAt = DateTimeOffset.UtcNow, Latitude = 51.47, Longitude = -0.45, GroundSpeedKts = 10, OnGround = true,
        AltitudeMslFt = 83, AltitudeAglFt = 0, HeadingDegTrue = 270, VerticalSpeedFpm = 0, FuelTotalLb = 12000,
    };

    /// <summary>
    /// Uses the client's own JSON options, so request bodies read back exactly as the client wrote
    /// them.
    /// </summary>
    private static T Read<T>(string body) => JsonSerializer.Deserialize<T>(body, ApiClient.Json)!;

    [Fact]
    public async Task Sign_in_opens_the_browser_polls_for_the_code_and_stores_the_refresh_token()
    {
        // Stands for the browser: xdg-open, first on the PATH, notes the page it was asked to open.
        var bin = Directory.CreateTempSubdirectory("vaclient-bin-").FullName;
        var opened = Path.Combine(bin, "opened");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        // Makes the script executable, so that starting xdg-open through PATH runs it.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is process-wide, so the finally below undoes the change even when sign-in throws.
        Environment.SetEnvironmentVariable("PATH", $"{bin}:{path}");

        string? challenge = null;
        var polls = 0;
        // Acts as the portal's login flow. Start hands back the authorize page and state s1.
        // Result answers nothing on the first poll and code c1 on the second. The token exchange
        // succeeds only if the verifier hashes to the challenge sent at start, which shows the
        // client kept its PKCE pair together.
        var portal = new FakePortal((request, body) =>
        {
            switch (request.RequestUri!.AbsolutePath)
            {
                case "/api/auth/login/start":
                    challenge = Read<LoginStartRequest>(body).CodeChallenge;
                    return FakePortal.Json(new LoginStartResponse("http://portal.test/authorize?state=s1", "s1"));
                case "/api/auth/login/result" when request.RequestUri.Query == "?state=s1":
                    return FakePortal.Json(new LoginResultResponse(++polls < 2 ? null : "c1"));
                case "/api/auth/token" when Read<TokenExchangeRequest>(body) is { Code: "c1" } exchange
                    && Pkce.CreateChallenge(exchange.CodeVerifier) == challenge:
                    return FakePortal.Json(Tokens("a1", "r1"));
                default:
                    // Any request off that path gets a 400 with an error body, so a wrong route or
                    // state surfaces as a sign-in error.
                    return FakePortal.Json(new ApiError("refused"), HttpStatusCode.BadRequest);
            }
        });
        var store = new TokenStore();
        var api = portal.Client(store);
        var signIn = new SignInViewModel(new DiscordLoginService(api), new ClientSettings());
        var signedIn = false;
        signIn.SignedIn += (_, _) => signedIn = true;

        try { await signIn.SignInCommand.ExecuteAsync(null); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        Assert.Null(signIn.ErrorMessage);
        Assert.True(signedIn);
        // Two polls show the client kept polling past the empty answer instead of failing on it.
        Assert.Equal(2, polls);
        Assert.Equal("http://portal.test/authorize?state=s1", File.ReadAllText(opened).Trim());
        Assert.True(api.IsSignedIn);
        // The refresh token, not the access token, is what persists.
        Assert.Equal("r1", store.Read());
    }

    [Fact]
    public async Task A_stored_session_is_restored_and_a_401_is_answered_by_one_refresh_and_a_retry()
    {
        var store = new TokenStore();
        store.Save("r0");
        // Access token a1 is refused everywhere, so the first call carrying it gets a 401. The
        // refresh with r1 yields a2, the only token the portal accepts. The 204 for bookings means
        // the pilot has none.
        var portal = new FakePortal((request, body) => (request.RequestUri!.AbsolutePath, request.Headers.Authorization?.Parameter) switch
        {
            ("/api/auth/refresh", _) when Read<RefreshRequest>(body).RefreshToken == "r0" => FakePortal.Json(Tokens("a1", "r1")),
            ("/api/auth/refresh", _) when Read<RefreshRequest>(body).RefreshToken == "r1" => FakePortal.Json(Tokens("a2", "r2")),
            ("/api/auth/me", "a2") => FakePortal.Json(Pilot),
            ("/api/bookings/me", "a2") => new HttpResponseMessage(HttpStatusCode.NoContent),
            _ => new HttpResponseMessage(HttpStatusCode.Unauthorized),
        });
        var api = portal.Client(store);
        var tracker = new AcarsTracker(api, new TestSimulator());
        var window = new MainWindowViewModel(new ClientSettings(), api, tracker, new DiscordLoginService(api), UpdateService.Create());

        await window.StartAsync();

        var flight = Assert.IsType<FlightViewModel>(window.Page);
        // ShowFlight starts the refresh without awaiting it, so the test waits on the command's
        // running task.
        await flight.RefreshCommand.ExecutionTask!;
        Assert.Equal("Ada Pilot", flight.DisplayName);
        // The first /me with a1 is answered 401, one refresh rotates to a2, and /me is retried
        // before bookings are asked for.
        Assert.Equal(
            ["POST /api/auth/refresh", "GET /api/auth/me", "POST /api/auth/refresh", "GET /api/auth/me", "GET /api/bookings/me"],
            portal.Requests.Select(request => request.Route));
        // r2 in the store shows each rotated refresh token replaced the one before it.
        Assert.Equal("r2", store.Read());
    }

    [Fact]
    public async Task Refreshing_the_flight_panel_shows_the_pilot_and_booking_and_starts_tracking()
    {
        // Every path other than /me, the tracker's reports included, gets the booking body; a 200
        // is all the tracker needs.
        var portal = new FakePortal((request, _) => request.RequestUri!.AbsolutePath == "/api/auth/me" ? FakePortal.Json(Pilot) : FakePortal.Json(Booking));
        var api = portal.Client();
        var tracker = new AcarsTracker(api, new TestSimulator());
        var panel = new FlightViewModel(api, tracker, new ClientSettings());

        await panel.RefreshCommand.ExecuteAsync(null);

        Assert.Equal(("QRV0007", "Ada Pilot", "Captain"), (panel.CrewId, panel.DisplayName, panel.Rank));
        Assert.True(panel.HasBooking);
        Assert.Equal(("VV101", "EGLL → LFPG", "G-EUPH"), (panel.FlightNumber, panel.Sector, panel.Registration));
        // Tracking runs in the background after the refresh, so the test polls until it reports
        // and then stops it.
        await Eventually(() => tracker.State.Reporting);
        await tracker.StopAsync();
    }

    [Fact]
    public async Task Refreshing_without_a_booking_shows_none_and_does_not_track()
    {
        var portal = new FakePortal((request, _) => request.RequestUri!.AbsolutePath == "/api/auth/me"
            ? FakePortal.Json(Pilot)
            : new HttpResponseMessage(HttpStatusCode.NoContent));
        var api = portal.Client();
        var tracker = new AcarsTracker(api, new TestSimulator(Taxiing));
        var published = new TaskCompletionSource();
        // A published state would mean the tracker started; none within 300 ms shows that having
        // no booking kept it idle, even with a moving aircraft.
        tracker.StateChanged += (_, _) => published.TrySetResult();
        var panel = new FlightViewModel(api, tracker, new ClientSettings());

        await panel.RefreshCommand.ExecuteAsync(null);

        Assert.False(panel.HasBooking);
        // The flight fields show a dash rather than empty text when there is no booking.
        Assert.Equal("—", panel.FlightNumber);
        Assert.Null(panel.Error);
        Assert.False(published.Task.Wait(300));
    }

    [Fact]
    public async Task Tracking_reports_a_moving_aircraft_at_once_and_publishes_the_portal_phase()
    {
        var portal = new FakePortal((_, _) => FakePortal.Json(new PositionReportResponse(FlightPhase.TaxiOut)));
        var tracker = new AcarsTracker(portal.Client(), new TestSimulator(Taxiing));
        var phased = new TaskCompletionSource<AcarsState>();
        // Only states carrying a phase count, since the phase comes from the portal's answer to a
        // report.
        tracker.StateChanged += (_, state) => { if (state.Phase is not null) phased.TrySetResult(state); };

        tracker.Start(Booking);
        var state = await phased.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await tracker.StopAsync();

        // A single request means the first frame was reported straight away and nothing else was
        // sent.
        var (route, _, body) = Assert.Single(portal.Requests);
        Assert.Equal("POST /api/acars/report", route);
        var report = Read<PositionReportRequest>(body);
        // The flight id is derived from the booking, and the readings are those of the taxiing
        // frame as whole numbers.
        Assert.Equal((PositionReports.FlightId(Booking), "VVA101", 10, 270, true), (report.FlightId, report.Callsign, report.Groundspeed, report.Heading, report.OnGround));
        Assert.Equal((FlightPhase.TaxiOut, true, true, "VVA101", 10), (state.Phase, state.SimConnected, state.Reporting, state.Callsign, state.GroundspeedKts));
        Assert.NotNull(state.BlockTime);
        // Stopping resets the published state to the disconnected value.
        Assert.Equal(AcarsState.Disconnected, tracker.State);
    }

    [Fact]
    public async Task Tracking_takes_no_touchdown_from_a_frame_in_flight_that_lacks_the_ground_state()
    {
        var climbing = Taxiing with { GroundSpeedKts = 250, OnGround = false, AltitudeAglFt = 8000, VerticalSpeedFpm = 1500 };
        var portal = new FakePortal((_, _) => FakePortal.Json(new PositionReportResponse(FlightPhase.Climb)));
        // The simulator's second frame is in flight but lacks the ground reading, and a missing
        // reading must not count as touching down.
        var tracker = new AcarsTracker(portal.Client(), new TestSimulator(climbing, climbing with { OnGround = null }));
        var ticks = 0;
        var second = new TaskCompletionSource<AcarsState>();
        // The second published state is the one checked for a touchdown rate.
        tracker.StateChanged += (_, state) => { if (++ticks == 2) second.TrySetResult(state); };

        tracker.Start(Booking);
        var state = await second.Task.WaitAsync(TimeSpan.FromSeconds(15));
        await tracker.StopAsync();

        Assert.Null(state.TouchdownFpm);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, 0, 0, false)]
    [InlineData(HttpStatusCode.UnprocessableEntity, 0, 1, false)]
    [InlineData(HttpStatusCode.UnprocessableEntity, 1, 0, true)]
    [InlineData(HttpStatusCode.ServiceUnavailable, 1, 0, false)]
    public async Task Filing_posts_a_finished_flight_parks_a_refusal_and_keeps_it_through_an_outage(HttpStatusCode status, int pending, int rejected, bool rejectedCopyFails)
    {
        var outboxFolder = Path.Combine(UserFolder, "outbox");
        // Rows: a 200 files the flight; a 422 moves it to a rejected copy; a 422 whose rejected
        // copy cannot be written keeps it pending; a 503 keeps it pending for a later sweep.
        var portal = new FakePortal((_, _) =>
        {
            // A folder where the rejected copy goes makes writing it fail, as a full disk would.
            foreach (var queued in rejectedCopyFails ? Directory.GetFiles(outboxFolder, "*.pirep.json") : [])
                Directory.CreateDirectory(queued.Replace(".pirep.json", ".rejected.json"));
            return status switch
            {
                HttpStatusCode.OK => FakePortal.Json(new CompleteFlightResponse(Guid.NewGuid(), PirepStatus.Pending)),
                HttpStatusCode.UnprocessableEntity => FakePortal.Json(new ApiError("The landing rate is out of range."), status),
                _ => new HttpResponseMessage(status),
            };
        });
        var outbox = new FlightOutbox(portal.Client());

        outbox.Enqueue(new CompleteFlightRequest
        {
            FlightId = "f1", FlightNumber = "VV101", Callsign = "VVA101", Registration = "G-EUPH", Departure = "EGLL", Arrival = "LFPG",
            BlockOff = DateTimeOffset.UtcNow.AddHours(-2), BlockOn = DateTimeOffset.UtcNow, LandingRate = -180,
        });
        // The outbox posts in the background after Enqueue, so the test waits for the one request.
        await Eventually(() => portal.Requests.Count == 1);
        // The sweep counts the queue again once the portal has answered.
        await Task.Delay(300);

        var outboxStatus = outbox.Status;
        Assert.Equal((pending, rejected), (outboxStatus.Pending, outboxStatus.Rejected));
        Assert.Equal(pending, Directory.GetFiles(outboxFolder, "*.pirep.json").Length);
        Assert.Equal(rejected, Directory.GetFiles(outboxFolder, "*.rejected.json").Length);
        // Only a filed flight is named in LastFiled. The portal's refusal message becomes
        // LastRejection even when the rejected copy could not be written.
        Assert.Equal(status == HttpStatusCode.OK, outboxStatus.LastFiled?.Contains("VV101") == true);
        Assert.Equal(status == HttpStatusCode.UnprocessableEntity, outboxStatus.LastRejection?.Contains("The landing rate is out of range.") == true);
    }

    [Fact]
    public void Settings_are_saved_over_the_defaults_and_a_bad_address_is_refused()
    {
        // An ftp address must be refused before anything is written to the user file.
        var settings = new SettingsViewModel(ClientSettings.Load()) { PortalUrl = "ftp://portal.test" };

        settings.SaveCommand.Execute(null);

        Assert.True(settings.HasErrorMessage);
        // A refused save leaves no user file behind.
        Assert.False(File.Exists(ClientSettings.UserFilePath));

        settings.PortalUrl = "https://portal.test";
        settings.StartMinimised = true;
        settings.SaveCommand.Execute(null);

        Assert.False(settings.HasErrorMessage);
        Assert.True(settings.HasInfoMessage);
        var loaded = ClientSettings.Load();
        // The airline name still equals the built-in default, so the saved file only overrides the
        // values that changed, on top of the defaults.
        Assert.Equal(("https://portal.test", new ClientSettings().AirlineName, true), (loaded.ApiBaseUrl, loaded.AirlineName, loaded.StartMinimised));
    }

    [Fact]
    public async Task Signing_out_stops_the_tracker_and_forgets_the_session()
    {
        var store = new TokenStore();
        var portal = new FakePortal((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/auth/refresh" => FakePortal.Json(Tokens("a1", "r1")),
            "/api/auth/me" => FakePortal.Json(Pilot),
            "/api/bookings/me" => FakePortal.Json(Booking),
            _ => FakePortal.Json(new PositionReportResponse(FlightPhase.TaxiOut)),
        });
        store.Save("r0");
        var api = portal.Client(store);
        // The session is refreshed first, so sign-out has a signed-in client and a stored token to
        // clear.
        await api.RefreshAsync();
        var tracker = new AcarsTracker(api, new TestSimulator(Taxiing));
        var panel = new FlightViewModel(api, tracker, new ClientSettings());
        var signedOut = false;
        panel.SignedOut += (_, _) => signedOut = true;
        await panel.RefreshCommand.ExecuteAsync(null);
        await Eventually(() => tracker.State.Reporting);

        await panel.SignOutCommand.ExecuteAsync(null);

        // Sign-out must raise SignedOut so the window returns to sign-in, stop tracking, and clear
        // both the in-memory session and the stored refresh token.
        Assert.True(signedOut);
        Assert.Equal(AcarsState.Disconnected, tracker.State);
        Assert.False(api.IsSignedIn);
        Assert.Null(store.Read());
        Assert.False(api.HasStoredSession);
    }
}
