using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VAClient.Services;

namespace VAClient.ViewModels;

/// <summary>
/// The "am I flying" panel: who this identifies me as, where I am, and whether the automatic
/// reports are reaching the portal.
/// </summary>
public sealed partial class FlightViewModel : ViewModelBase
{
    private static readonly TimeSpan DiagnosticsInterval = TimeSpan.FromSeconds(5);

    private readonly ApiClient _api;
    private readonly AcarsTracker _tracker;

    private readonly DispatcherTimer _diagnostics;
    private DateTimeOffset? _lastContact;

    public FlightViewModel(ApiClient api, AcarsTracker tracker, ClientSettings settings)
    {
        _api = api;
        _tracker = tracker;
        PortalAddress = settings.ApiBaseUrl;
        AirlineName = settings.AirlineName;

        _diagnostics = new DispatcherTimer { Interval = DiagnosticsInterval };
        _diagnostics.Tick += (_, _) => UpdateDiagnostics();
        UpdateDiagnostics();
    }

    public event EventHandler? SignedOut;

    public string AirlineName { get; }

    [ObservableProperty] public partial string CrewId { get; set; } = "—";
    [ObservableProperty] public partial string DisplayName { get; set; } = "—";
    [ObservableProperty] public partial string Rank { get; set; } = "—";

    [ObservableProperty] public partial bool HasBooking { get; set; }
    [ObservableProperty] public partial string FlightNumber { get; set; } = "—";
    [ObservableProperty] public partial string Sector { get; set; } = "—";
    [ObservableProperty] public partial string Registration { get; set; } = "—";

    /// <summary>Whether the sim is currently being read at all. Distinct from <see cref="IsReporting"/>:
    /// the sim can be fine while every report is being refused, which is exactly the case the
    /// rejection text exists to explain.</summary>
    [ObservableProperty] public partial bool SimConnected { get; set; }
    [ObservableProperty] public partial string Phase { get; set; } = "Waiting for the first report";
    [ObservableProperty] public partial string Position { get; set; } = "—";

    /// <summary>Barometric altitude, with the above-ground-level figure alongside: they disagree by
    /// hundreds of feet on a mountain airport's approach, which is exactly when the number matters.</summary>
    [ObservableProperty] public partial string Altitude { get; set; } = "—";
    [ObservableProperty] public partial string Groundspeed { get; set; } = "—";
    [ObservableProperty] public partial string BlockTime { get; set; } = "—";
    [ObservableProperty] public partial string TouchdownRate { get; set; } = "—";
    [ObservableProperty] public partial string Score { get; set; } = "—";

    [ObservableProperty] public partial bool IsReporting { get; set; }

    /// <summary>The address this client is pointed at, because "not connected" is ambiguous on its
    /// own.</summary>
    [ObservableProperty] public partial string PortalAddress { get; set; } = "";

    /// <summary>Local time and the relative age of the last good answer, because "is it working" is
    /// really "how stale is what I am looking at".</summary>
    [ObservableProperty] public partial string PortalLastContact { get; set; } = "nothing yet this session";

    /// <summary>"Going through, once a minute" or the current failure: an explicit answer to "is it
    /// actually going through".</summary>
    [ObservableProperty] public partial string PortalReports { get; set; } =
        "not started — reports begin when the aircraft moves";

    /// <summary>Outbound reports that have not reached the portal, and those the portal refused.
    /// Waiting ones are kept on disk, so this going up is the signal that the network or the portal
    /// has been unreachable for a while, not that data has been lost.</summary>
    [ObservableProperty] public partial string Outbox { get; set; } = "nothing waiting";

    /// <summary>The most recent thing the portal refused to do, in its own words. It stays on
    /// screen until the next state arrives rather than being cleared by the timer.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRejection))]
    public partial string? Rejection { get; set; }

    /// <summary>Why this client could not do what was asked, as opposed to what the portal refused.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? Error { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFiled))]
    public partial string? Filed { get; set; }

    [ObservableProperty] public partial bool IsBusy { get; set; }

    public bool HasError => !string.IsNullOrWhiteSpace(Error);

    public bool HasFiled => !string.IsNullOrWhiteSpace(Filed);

    public bool HasRejection => !string.IsNullOrWhiteSpace(Rejection);

    [RelayCommand]
    public async Task RefreshAsync(CancellationToken ct)
    {
        IsBusy = true;
        Error = null;
        // The clock starts on every refresh, including one that fails, so the age keeps moving
        // once the panel is in use.
        _diagnostics.Start();

        try
        {
            var me = await _api.GetMeAsync(ct);
            CrewId = me.PilotId;
            DisplayName = me.DisplayName;
            Rank = me.Rank;

            var booking = await _api.GetMyBookingAsync(ct);
            HasBooking = booking is not null;
            // A successful booking call counts as contact even when there is no booking.
            _lastContact = DateTimeOffset.UtcNow;

            if (booking is null)
            {
                FlightNumber = "—";
                Sector = "—";
                Registration = "—";
                // This return still runs the finally block. The tracker is not started when there
                // is no booking.
                return;
            }

            FlightNumber = booking.FlightNumber;
            Sector = $"{booking.Departure} → {booking.Arrival}";
            Registration = booking.Registration;

            // Unsubscribing first keeps repeated refreshes from attaching the handler twice.
            _tracker.StateChanged -= OnTrackerStateChanged;
            _tracker.StateChanged += OnTrackerStateChanged;
            _tracker.Start(booking);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Redrawn here so a new contact time shows at once instead of up to five seconds
            // later.
            UpdateDiagnostics();
        }
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // The clock stops and the handler is detached before the tracker is stopped, so states
        // raised while it shuts down are not handled by this view model.
        _diagnostics.Stop();
        _tracker.StateChanged -= OnTrackerStateChanged;
        await _tracker.StopAsync();
        _api.SignOut();
        // Raised last, after the tracker has stopped and the API has signed out.
        SignedOut?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised off the UI thread; the state is applied on the UI thread.
    /// </summary>
    private void OnTrackerStateChanged(object? sender, AcarsState state) =>
        Dispatcher.UIThread.Post(() => Apply(state));

    private void Apply(AcarsState state)
    {
        SimConnected = state.SimConnected;
        IsReporting = state.Reporting;
        // The tracker's error replaces whatever a refresh set, so the next state can clear or
        // change a refresh failure.
        Error = state.LastError;

        // Only a new, non-null filed value counts as an answer from the portal; a repeated state
        // carrying the same value leaves the last-contact time alone. This has to run before Filed
        // is overwritten below.
        if (state.LastFiled is not null && state.LastFiled != Filed)
        {
            _lastContact = DateTimeOffset.UtcNow;
        }

        Filed = state.LastFiled;

        Phase = state.Phase?.ToString() ?? (state.Reporting ? "Waiting for the first report" : "—");
        // The invariant culture keeps the decimal point a period; with a comma decimal the comma
        // between latitude and longitude would be ambiguous.
        Position = state.Latitude is double lat && state.Longitude is double lon
            ? string.Create(CultureInfo.InvariantCulture, $"{lat:F4}, {lon:F4}")
            : "—";
        Altitude = state.AltitudeFt is int alt
            ? string.Create(CultureInfo.InvariantCulture, $"{alt:N0} ft ({state.AltitudeAglFt:N0} ft AGL)")
            : "—";
        Groundspeed = state.GroundspeedKts is int gs ? string.Create(CultureInfo.InvariantCulture, $"{gs:N0} kt · {state.VerticalSpeedFpm:N0} fpm") : "—";
        // TotalHours is used so a block time past a day keeps counting instead of wrapping: 1 day
        // 2 h 5 min 9 s shows as "26:05:09".
        BlockTime = state.BlockTime is { } block
            ? $"{(int)block.TotalHours:00}:{block.Minutes:00}:{block.Seconds:00}"
            : "not off blocks";
        TouchdownRate = state.TouchdownFpm is int td ? string.Create(CultureInfo.InvariantCulture, $"{td:N0} fpm") : "—";
        Score = state.ScorePercent is int score ? string.Create(CultureInfo.InvariantCulture, $"{score:N0}%") : "—";

        // The last arm is reached only when both counts are non-zero.
        Outbox = (state.QueuedReports, state.RejectedReports) switch
        {
            (0, 0) => "nothing waiting",
            (var queued, 0) => $"{Flights(queued)} waiting for the portal — saved on disk, so the client can be closed",
            (0, var rejected) => $"{Flights(rejected)} refused; nothing will retry them",
            var (queued, rejected) => $"{Flights(queued)} waiting, {Flights(rejected)} refused",
        };
        Rejection = state.LastRejection;

        // Arm order matters: a state that is not reporting shows "not started" even if it carries
        // an error.
        PortalReports = state switch
        {
            { Reporting: false } => "not started — reports begin when the aircraft moves",
            { LastError: not null } => "not getting through; the last failure is below",
            _ => "going through, once a minute",
        };

        UpdateDiagnostics();
    }

    /// <summary>
    /// 1 gives "1 flight"; any other count gives the plural, such as "3 flights".
    /// </summary>
    private static string Flights(int count) => count == 1 ? "1 flight" : $"{count} flights";

    /// <summary>
    /// Rebuilt from the clock rather than tied to an event, because "12s ago" has to move
    /// between answers from the portal and nothing else would cause a redraw until then.
    /// </summary>
    private void UpdateDiagnostics() =>
        PortalLastContact = _lastContact is { } contact
            ? $"{contact.ToLocalTime():HH:mm:ss} · {SettingsViewModel.Age(DateTimeOffset.UtcNow - contact)}"
            : "nothing yet this session";
}
