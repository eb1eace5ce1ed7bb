using VAShared.Domain.FlightAnalysis;

namespace VAClient.Services;

/// <summary>
/// The stand-in on platforms that cannot connect to a simulator (everything but
/// Windows): always disconnected and never delivers a reading.
/// </summary>
public sealed class NullTelemetrySource : ISimTelemetrySource
{
    /// <summary>
    /// Reports disconnected even after Dispose, which does nothing.
    /// </summary>
    public bool IsConnected => false;

    public SimSnapshot? Read() => null;
    public void Dispose() { }
}
