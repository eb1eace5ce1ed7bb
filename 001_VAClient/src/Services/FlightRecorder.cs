using System;
using System.Collections.Generic;
using System.Linq;
using VAShared.Domain.FlightAnalysis;
using VAShared.Dtos.Analysis;

namespace VAClient.Services;

/// <summary>
/// Keeps the flight's simulator readings so that <see cref="FlightScorer.Score"/>
/// can score them into a <see cref="FlightAnalysisReport"/>.
/// </summary>
public sealed class FlightRecorder
{
    /// <summary>
    /// The most frames kept. When the recording reaches it, every other frame
    /// is dropped and from then on fewer readings are kept.
    /// </summary>
    public const int MaxFrames = 8640;

    /// <summary>
    /// Never grows past MaxFrames; at MaxFrames it is halved to 4 320 and the stride doubles.
    /// </summary>
    private readonly List<SimSnapshot> _frames = [];
    private int _stride = 1;
    private int _ticksSinceKept;
    /// <summary>
    /// MinValue makes the first ScoreEvery call always score.
    /// </summary>
    private DateTimeOffset _scoredAt = DateTimeOffset.MinValue;
    private FlightAnalysisReport? _latest;

    /// <summary>
    /// How to spell each phase in the report.
    /// </summary>
    private static readonly Dictionary<AnalysisPhase, (string Title, string Description)> PhaseWords = new()
    {
        [AnalysisPhase.General] = ("General", "Limits that hold in every phase of the flight"),
        [AnalysisPhase.PreDeparture] = ("Pre-Departure", "On stand, before the aircraft moves"),
        [AnalysisPhase.Pushback] = ("Pushback", "Under the tug"),
        [AnalysisPhase.TaxiOut] = ("Taxi Out", "Taxiing out under the aircraft's own power"),
        [AnalysisPhase.TakeOff] = ("Take-Off", "The roll, up to 35 ft above the ground"),
        [AnalysisPhase.TakeOffAcceleration] = ("Take-Off Acceleration", "From 35 ft to 1 500 ft above the ground"),
        [AnalysisPhase.InitialClimb] = ("Initial Climb", "From 1 500 ft to 11 000 ft above the ground"),
        [AnalysisPhase.Cruise] = ("Cruise", "Above 11 000 ft above the ground, until the descent begins"),
        [AnalysisPhase.InitialApproach] = ("Initial Approach", "Descending through 10 000 ft above sea level, or 8 000 ft above the ground"),
        [AnalysisPhase.FinalApproach] = ("Final Approach", "Below 1 000 ft above the ground"),
        [AnalysisPhase.Landing] = ("Landing", "The last 50 ft above the ground, through the touchdown"),
        [AnalysisPhase.TaxiIn] = ("Taxi In", "Slowed below 30 kt after landing, taxiing to the stand"),
        [AnalysisPhase.Arrived] = ("Arrived", "Engines shut down after landing"),
    };

    public int Count => _frames.Count;

    public string? AircraftTitle { get; private set; }

    /// <summary>The span the kept frames cover.</summary>
    public TimeSpan Recorded => _frames.Count == 0
        ? TimeSpan.Zero
        : _frames[^1].CapturedAt - _frames[0].CapturedAt;

    /// <summary>
    /// Adds a reading. A null reading is ignored.
    /// </summary>
    public void Add(SimSnapshot? frame)
    {
        if (frame is null) return;

        // Remember the latest non-empty aircraft title.
        if (frame.AircraftTitle is { Length: > 0 }) AircraftTitle = frame.AircraftTitle;

        // Keep one reading in every stride.
        if (++_ticksSinceKept < _stride) return;
        _ticksSinceKept = 0;

        _frames.Add(frame);

        // The frame budget is fixed, so a flight that reaches it is thinned
        // rather than cut short.
        if (_frames.Count >= MaxFrames) Thin();
    }

    /// <summary>The score for every frame kept so far, or none of them.</summary>
    public FlightAnalysisReport? Score()
    {
        if (_frames.Count == 0) return null;
        return Report(FlightScorer.Score(_frames));
    }

    /// <summary>
    /// Scores at most every <paramref name="interval"/>; in between it returns
    /// the last result.
    /// </summary>
    public FlightAnalysisReport? ScoreEvery(TimeSpan interval, DateTimeOffset now)
    {
        // A clock that steps backwards gives a negative difference, so it keeps returning the
        // cached result until time passes the last score again.
        if (now - _scoredAt < interval) return _latest;

        _scoredAt = now;
        _latest = Score();
        return _latest;
    }

    public void Clear()
    {
        _frames.Clear();
        _frames.TrimExcess();
        _stride = 1;
        _ticksSinceKept = 0;
        // Cleared together with _scoredAt so the next ScoreEvery scores afresh instead of
        // returning the previous flight.
        _latest = null;
        _scoredAt = DateTimeOffset.MinValue;
        AircraftTitle = null;
    }

    /// <summary>
    /// Keeps every other frame and doubles the stride, so each kept frame now
    /// stands for twice the time it did.
    /// </summary>
    private void Thin()
    {
        int kept = 0;
        // Keeps indices 0, 2, 4…; from 8 640 frames this leaves 4 320, and each now stands for
        // twice the readings it did.
        for (int i = 0; i < _frames.Count; i += 2) _frames[kept++] = _frames[i];
        _frames.RemoveRange(kept, _frames.Count - kept);
        _stride *= 2;
    }

    private static FlightAnalysisReport Report(FlightScore score) => new()
    {
        Phases = [.. score.Phases.Select(Phase)],
        PointsReceived = score.PointsReceived,
        PointsPossible = score.PointsPossible,
    };

    private static AnalysisPhaseDto Phase(PhaseScore phase)
    {
        // Throws if a phase has no entry in PhaseWords, so every AnalysisPhase value needs one.
        var (title, description) = PhaseWords[phase.Phase];

        return new AnalysisPhaseDto
        {
            Phase = phase.Phase,
            Title = title,
            Description = description,
            Received = phase.PointsReceived,
            Possible = phase.PointsPossible,
            Checks = [.. phase.Checks.Select(Check)],
        };
    }

    private static AnalysisCheckDto Check(FlightCheckResult result) => new()
    {
        // Two phases can each have a check of the same name, so the id
        // carries the phase the check belongs to.
        Id = $"{result.Phase}.{result.Name}",
        Title = result.Name,
        Description = result.Requirement,
        Received = result.PointsReceived,
        Possible = result.PointsPossible,
        Outcome = result.Outcome,
    };
}
