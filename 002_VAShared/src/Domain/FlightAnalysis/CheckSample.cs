using System;

namespace VAShared.Domain.FlightAnalysis;

/// <summary>
/// Evaluates a single check against one sample in its phase.
/// Returns <c>true</c> when the sample passes, <c>false</c> when it fails,
/// and <c>null</c> when the sample is not relevant for the check.
/// </summary>
public delegate bool? CheckSample(SimSnapshot snapshot, TimeSpan elapsedInPhase);
