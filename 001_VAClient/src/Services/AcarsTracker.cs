namespace VAClient.Services;

using VAShared.Domain.FlightAnalysis;
using VAShared.Dtos.Acars;
using VAShared.Dtos.Analysis;
using VAShared.Dtos.Fleet;
using VAShared.Enums;
using static VAShared.Domain.FlightPhaseRules;

/// <summary>
/// Reports the pilot's own aircraft to their booked flight: position, height,
/// speed, a phase of flight and the block and flight times.
/// </summary>
/// <remarks>
/// The simulator is read at a short interval and a report is sent to the API
/// something slower than that. The two do different jobs: the reports are what
/// the map and the progress bar show, while the readings are detail only the
/// simulator has - the speed and rate of climb right at the moment it touches
/// the runway. So the touchdown rate is taken from the live stream as it goes
/// by rather than from the position the API keeps, where it would arrive late
/// or not be there at all.
///
/// The flight also closes itself, because a flight that stays open keeps its
/// bid in the pilot's way. It closes once it has been airborne and then
/// stationary on the ground for long enough to count as on blocks.
/// </remarks>
public sealed partial class AcarsTracker(
    ApiClient api,
    ISimTelemetrySource simulator)
{
    /// <summary>
    /// Speed must rise above 3 kts to mark block off, but must fall below 1 kt to count as stopped.
    /// Between the two, neither changes.
    /// </summary>
    private const double MovingKts = 3;
    private const double StoppedKts = 1;
    private const string SimulatorName = "SimConnect";
    /// <summary>
    /// Exact pound-to-kilogram factor: 1,000 lb of fuel burned is 453.59 kg.
    /// </summary>
    private const double PoundsToKilograms = 0.45359237;

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// With a 5 s poll, about twelve readings go by for each report.
    /// </summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan StoppedForBlockOn = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ScoreInterval = TimeSpan.FromMinutes(1);

    private readonly Lock _gate = new();
    private readonly FlightRecorder _recorder = new();
    private readonly FlightOutbox _outbox = new(api);

    private CancellationTokenSource? _cancellation;
    private Task? _loop;

    private BookingDto? _booking;
    private string? _flightId;
    private DateTimeOffset? _blockOff;
    private bool _hasBeenAirborne;
    private int? _touchdownFpm;
    private double? _lastAirborneFpm;
    private double? _startFuelLb;
    private DateTimeOffset? _stoppedSince;
    /// <summary>
    /// MinValue makes the first tick after block off report at once.
    /// </summary>
    private DateTimeOffset _lastReportAt = DateTimeOffset.MinValue;
    private FlightPhase? _phase;
    private bool _completed;
    private string? _lastError;

    private FlightAnalysisReport? _score;

    /// <summary>
    /// Raised after every attempt, successful or not.
    /// </summary>
    public event EventHandler<AcarsState>? StateChanged;

    /// <summary>
    /// Gets the state the flight window shows.
    /// </summary>
    public AcarsState State { get; private set; } = AcarsState.Disconnected;

    /// <summary>
    /// Starts reporting the flight, or carries on reporting it for a new one if
    /// a flight is already running.
    /// </summary>
    /// <param name="booking">The booking being flown.</param>
    public void Start(BookingDto booking)
    {
        CancellationTokenSource cancellation;
        lock (_gate)
        {
            // A running loop is kept and picks up the new booking on its next tick, where the
            // change of flight id resets the flight.
            _booking = booking;
            if (_loop is not null)
            {
                return;
            }

            cancellation = new CancellationTokenSource();
            _cancellation = cancellation;
            _loop = Task.Run(() => RunAsync(cancellation.Token));
        }
    }

    /// <summary>
    /// Stops reporting and waits for the loop to finish.
    /// </summary>
    /// <returns>A task that completes once the loop has stopped.</returns>
    public async Task StopAsync()
    {
        Task? loop;
        CancellationTokenSource? cancellation;
        lock (_gate)
        {
            loop = _loop;
            cancellation = _cancellation;
            // Cleared under the lock so that a Start arriving while this waits begins a fresh loop
            // instead of returning early.
            _loop = null;
            _cancellation = null;
        }

        if (cancellation is null || loop is null)
        {
            return;
        }

        await cancellation.CancelAsync();
        try
        {
            await loop;
        }
        catch (OperationCanceledException)
        {
            // Expected when the loop was waiting.
        }
        finally
        {
            cancellation.Dispose();
        }

        // Reset only after the loop has ended, so no tick can write into the flight while it is
        // being cleared, and only when no Start has begun a new loop meanwhile.
        lock (_gate)
        {
            if (_loop is null)
            {
                ResetFlight();
                Publish(AcarsState.Disconnected);
            }
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(PollInterval);
        // The first tick runs at once rather than after the first 5 s wait.
        await TickAsync(ct);
        while (await timer.WaitForNextTickAsync(ct))
        {
            await TickAsync(ct);
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        try
        {
            var frame = simulator.Read();

            var booking = _booking;
            if (booking is null || frame is null)
            {
                Publish(Snapshot(null));
                return;
            }

            var flightId = PositionReports.FlightId(booking);
            if (!string.Equals(_flightId, flightId, StringComparison.Ordinal))
            {
                ResetFlight();
                _flightId = flightId;
                // Starting fuel comes from the first frame of each flight. If that frame has none,
                // the next non-null reading is used below.
                _startFuelLb = frame.FuelTotalLb;
            }

            _startFuelLb ??= frame.FuelTotalLb;

            // A completed flight is still shown, but nothing more is recorded or filed until the
            // booking's flight id changes.
            if (_completed)
            {
                Publish(Snapshot(frame));
                return;
            }

            var speed = Math.Max(0, frame.GroundSpeedKts ?? 0);
            // Missing ground data counts as on the ground, so a gap can never mark the aircraft
            // airborne.
            var onGround = frame.OnGround ?? true;
            var now = DateTimeOffset.UtcNow;

            // Every reading taken counts, not one reading per report: the path is
            // what the score is drawn from, and a report only fires once a minute.
            _recorder.Add(frame);

            _score = _recorder.ScoreEvery(ScoreInterval, now);

            if (_blockOff is null && speed > MovingKts)
            {
                _blockOff = now;
            }

            if (!onGround)
            {
                _hasBeenAirborne = true;
            }

            // Must run before the next line, because touchdown uses the vertical speed from the
            // last airborne tick and that line clears it once on the ground. ??= keeps only the
            // first contact, so a bounce doesn't replace it. A frame without ground data touches
            // neither, so a gap in flight is never taken for the touchdown.
            if (frame.OnGround is { } knownOnGround)
            {
                _touchdownFpm ??= Touchdown(knownOnGround);
                _lastAirborneFpm = knownOnGround ? null : frame.VerticalSpeedFpm;
            }

            // The first report carries the block off time, so the API has somewhere
            // to aggregate the block time from.
            if (_blockOff is not null && now - _lastReportAt >= ReportInterval)
            {
                await ReportAsync(booking, frame, ct);
            }

            var stopped = onGround && speed < StoppedKts;
            // Holds the time the aircraft first stopped. Any movement clears it, and the minute
            // starts over.
            _stoppedSince = stopped ? _stoppedSince ?? now : null;

            if (_hasBeenAirborne && _blockOff is not null
                && _stoppedSince is { } stoppedSince && now - stoppedSince >= StoppedForBlockOn)
            {
                // Block on is the moment it stopped, not the minute later when this fires.
                Complete(booking, frame, stoppedSince);
            }

            Publish(Snapshot(frame));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the loop's own cancellation ends it. A timeout shows as an error and the loop
            // carries on.
            throw;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or OperationCanceledException)
        {
            // _lastReportAt isn't moved on a failed report, so the report is tried again on the
            // next tick, 5 s later.
            _lastError = ex.Message;
            Publish(Snapshot(null));
        }
    }

    private int? Touchdown(bool onGround) =>
        onGround && _hasBeenAirborne ? TouchdownFpm(_lastAirborneFpm) : null;

    private async Task ReportAsync(BookingDto booking, SimSnapshot frame, CancellationToken ct)
    {
        if (frame.Latitude is not { } latitude || frame.Longitude is not { } longitude)
        {
            // Returning without updating _lastReportAt means a report goes out as soon as a
            // position is available.
            return;
        }

        var response = await api.PostPositionReportAsync(
            PositionReports.From(_flightId!, booking, frame, latitude, longitude, _blockOff), ct);

        // Stamped after the API answers, so the interval runs from the last accepted report.
        _lastReportAt = DateTimeOffset.UtcNow;
        _phase = response.Phase;
        _lastError = null;
    }

    private void Complete(BookingDto booking, SimSnapshot frame, DateTimeOffset blockOn)
    {
        // Score the whole flight from what was recorded over it, not from the
        // one-a-minute snapshots that go out as position reports.
        var report = _recorder.Score();

        _outbox.Enqueue(new CompleteFlightRequest
        {
            FlightId = _flightId!,
            FlightNumber = booking.FlightNumber,
            Callsign = booking.Callsign,
            Registration = booking.Registration,
            Departure = booking.Departure,
            Arrival = booking.Arrival,
            BlockOff = _blockOff ?? blockOn,
            BlockOn = blockOn,
            LandingRate = _touchdownFpm is { } fpm ? Math.Clamp(fpm, -2000, 0) : null,
            FuelUsedKg = FuelUsedKg(frame.FuelTotalLb),

            // Carried only when something was actually flown. A completion with no
            // score is left to be unknown, not filed as failed.
            Analysis = report,
            Simulator = report is null ? null : SimulatorName,
            FlownAircraft = report is null ? null : Truncate(_recorder.AircraftTitle, 120),
            RecordedMinutes = report is null ? null : PositionReports.Clamp(_recorder.Recorded.TotalMinutes, 0, 1440)
        });

        // _flightId is kept, so the same booking stays completed instead of starting a new flight.
        _completed = true;
        _blockOff = null;
        _stoppedSince = null;
        _hasBeenAirborne = false;

        // Left in State so the window still shows the flight's score after it completes.
        _score = report;
        _recorder.Clear();
    }

    private int? FuelUsedKg(double? endFuelLb)
    {
        if (_startFuelLb is not { } start || endFuelLb is not { } end)
        {
            return null;
        }

        var usedKg = (start - end) * PoundsToKilograms;
        // A rise in fuel, such as from refuelling, files as 0 kg used rather than a negative
        // amount.
        return usedKg <= 0 ? 0 : PositionReports.Clamp(usedKg, 0, 300000);
    }

    private void ResetFlight()
    {
        // A new flight's phase has to be read from the API again.
        _phase = null;

        _flightId = null;
        _blockOff = null;
        _hasBeenAirborne = false;
        _touchdownFpm = null;
        _lastAirborneFpm = null;
        _startFuelLb = null;
        _stoppedSince = null;
        _lastReportAt = DateTimeOffset.MinValue;
        _completed = false;
        _score = null;
        _recorder.Clear();
    }

    /// <summary>
    /// Raised on whichever thread runs the tick, a thread-pool thread for the loop. Handlers have
    /// to move to the UI thread themselves.
    /// </summary>
    private void Publish(AcarsState state)
    {
        State = state;
        StateChanged?.Invoke(this, state);
    }

    /// <summary>
    /// Cuts to the first length characters, so a 130-character title files as its first 120.
    /// </summary>
    private static string? Truncate(string? value, int length) =>
        value is not null && value.Length > length ? value[..length] : value;
}
