using System;
using VAClient.Services.SimConnect;
using VAShared.Domain.FlightAnalysis;

namespace VAClient.Services;

/// <summary>
/// A source of live simulator readings.
/// </summary>
public interface ISimTelemetrySource : IDisposable
{
    /// <summary>Whether the source is currently connected to an instance of the simulator.</summary>
    bool IsConnected { get; }

    /// <summary>
    /// The next reading, or null to skip this tick.
    /// </summary>
    SimSnapshot? Read();

    /// <summary>
    /// The source for this OS: the real thing on Windows, a do-nothing stub
    /// everywhere else.
    /// </summary>
    /// <param name="serviceCeilingFt">
    /// The airframe's service ceiling, or null. Only the Windows source uses it.
    /// </param>
    static ISimTelemetrySource Create(double? serviceCeilingFt = null) =>
        OperatingSystem.IsWindows() ? new SimConnectTelemetrySource(serviceCeilingFt) : new NullTelemetrySource();
}
