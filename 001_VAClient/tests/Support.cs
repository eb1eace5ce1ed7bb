using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using VAClient.Services;
using VAShared.Domain.FlightAnalysis;
using VAShared.Dtos.Auth;
using VAShared.Dtos.Fleet;
using VAShared.Enums;

// The tests share one process environment (the folders below), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VAClient.Tests;

/// <summary>
/// Points the client's per-user folder at a fresh temporary one for each test, so no test reads
/// another's files or touches a real user's.
/// </summary>
public abstract class IsolatedTest
{
    [ModuleInitializer]
    internal static void BeforeAnyTest() => Isolate();

    protected IsolatedTest() => Isolate();

    private static void Isolate() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("vaclient-tests-").FullName);

    protected static string UserFolder => Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "VelraVio");

    protected static readonly PilotDto Pilot = new(
        Guid.NewGuid(), "QRV0007", "4242", "Ada Pilot", null, UserRole.Pilot, UserStatus.Active, "Captain", "EGLL", "EGLL",
        "GB", null, null, UnitSystem.Metric, true, 95, 1, DateTimeOffset.UtcNow);

    protected static readonly BookingDto Booking = new(
        "R101", "VV101", "VVA101", "EGLL", "LFPG", "G-EUPH", "A320", 190, 75, DateTimeOffset.UtcNow.AddHours(6));

    protected static TokenResponse Tokens(string access, string refresh) =>
        new(access, DateTimeOffset.UtcNow.AddMinutes(15), refresh, Pilot);

    /// <summary>Polls until the condition holds, failing after a few seconds.</summary>
    protected static async Task Eventually(Func<bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !condition(); await Task.Delay(20))
            Assert.True(DateTime.UtcNow < deadline, "the condition did not come true in time");
    }
}

/// <summary>
/// Stands for the airline's portal: answers each request through the test's own function and
/// records what was asked.
/// </summary>
public sealed class FakePortal(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(string Route, string? Token, string Body)> Requests { get; } = [];

    public ApiClient Client(TokenStore? store = null) =>
        new(new HttpClient(this) { BaseAddress = new Uri("http://portal.test/") }, store ?? new TokenStore());

    public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = JsonContent.Create(value, value.GetType(), options: ApiClient.Json) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        lock (Requests) Requests.Add(($"{request.Method} {request.RequestUri!.PathAndQuery}", request.Headers.Authorization?.Parameter, body));
        return answer(request, body);
    }
}

/// <summary>Stands for the simulator: the given readings one a tick and then the last on every tick, or, given none, no reading.</summary>
public sealed class TestSimulator(params SimSnapshot?[] frames) : ISimTelemetrySource
{
    private int _reads;

    public bool IsConnected => frames.Any(frame => frame is not null);

    public SimSnapshot? Read() => frames.ElementAtOrDefault(Math.Min(_reads++, frames.Length - 1));

    public void Dispose() { }
}
