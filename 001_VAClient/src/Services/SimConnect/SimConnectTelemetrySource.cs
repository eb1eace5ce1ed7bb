/*
 * Polls a simulator over SimConnect and turns the latest values it has received into a SimSnapshot
 * on each Read call. Read opens the connection lazily through EnsureOpen, which registers two data
 * definitions and their once-per-second requests. Pump then drains queued messages, and Receive
 * routes numeric frames and title frames into fields that persist between calls. Forget clears the
 * handle, values and title together, so a later Read starts from nothing and reopens. A missing
 * native library or an unrecognised-name exception stops all further open attempts, while a quit
 * message, a SimConnect exception, a native failure or too long without numeric data only drops
 * the connection.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using VAShared.Domain.FlightAnalysis;

namespace VAClient.Services.SimConnect;

/// <summary>
/// Reads the host simulator's own telemetry over SimConnect. The SimConnect library is loaded only by name, so its
/// absence never fails to start, and the connection is optional: with no simulator running, no snapshot is produced.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SimConnectTelemetrySource : ISimTelemetrySource, IDisposable
{
    private const uint NumericDefinition = 1;
    private const uint TitleDefinition = 2;
    /// <summary>
    /// Receive routes each data frame by its request id, so the two request ids must differ.
    /// </summary>
    private const uint NumericRequest = 1;
    private const uint TitleRequest = 2;
    private const string ClientName = "VAClient";
    /// <summary>
    /// Caps the messages handled per Read so a busy queue cannot keep Pump looping; anything left
    /// waits for the next call.
    /// </summary>
    private const int MaxDrain = 512;
    /// <summary>
    /// Matches the 256-byte string type requested for TITLE; ReadTitle reads exactly this many
    /// bytes.
    /// </summary>
    private const int TitleLength = 256;
    /// <summary>
    /// Compared against _lastFrame, which only opening and accepted numeric frames refresh; title
    /// frames alone do not keep the connection alive.
    /// </summary>
    private static readonly TimeSpan DataTimeout = TimeSpan.FromSeconds(30);
    private readonly double? _serviceCeilingFt;
    private IntPtr _handle;
    private double[]? _values;
    private string? _title;
    private DateTimeOffset _receivedAt;
    private DateTimeOffset _lastFrame;
    /// <summary>
    /// Neither flag is ever reset, so once one is set this instance never tries to open again.
    /// </summary>
    private bool _libraryMissing;
    private bool _definitionRejected;

    public SimConnectTelemetrySource(double? serviceCeilingFt = null)
    {
        _serviceCeilingFt = serviceCeilingFt;
    }

    public bool IsConnected => _handle != IntPtr.Zero;

    public SimSnapshot? Read()
    {
        if (!EnsureOpen())
        {
            return null;
        }

        // Pump can close the connection on a quit or exception message, or forget it on a native
        // failure, so the handle is checked again.
        Pump();
        if (_handle == IntPtr.Zero)
        {
            return null;
        }

        // The data can stop while the handle stays open; a silent connection is dropped.
        if (DateTimeOffset.UtcNow - _lastFrame > DataTimeout)
        {
            Dispose();
            return null;
        }

        // ReadNumeric replaces the array instead of filling it, so the snapshot is built from one
        // complete frame.
        double[]? values = _values;
        if (values == null)
        {
            return null;
        }

        // _title is still null here if no title frame has arrived yet.
        return SimConnectFrame.ToSnapshot(values, _title, _receivedAt, _serviceCeilingFt);
    }

    public void Dispose()
    {
        if (_handle == IntPtr.Zero)
        {
            return;
        }

        try
        {
            SimConnectInterop.SimConnect_Close(_handle);
        }
        catch (Exception exception) when (IsNativeFailure(exception))
        {
        }
        finally
        {
            // Runs even when Close throws an exception this method does not catch, so the handle
            // is cleared before that exception propagates.
            Forget();
        }
    }

    private bool EnsureOpen()
    {
        if (_handle != IntPtr.Zero)
        {
            return true;
        }

        if (_libraryMissing || _definitionRejected)
        {
            return false;
        }

        try
        {
            // A failed result or a zero handle leaves _handle unset, so the next Read tries to
            // open again.
            if (!SimConnectInterop.Succeeded(SimConnectInterop.SimConnect_Open(
                    out IntPtr handle, ClientName, IntPtr.Zero, 0, IntPtr.Zero, SimConnectInterop.ConfigIndexLocal)) || handle == IntPtr.Zero)
            {
                return false;
            }

            _handle = handle;
            // Gives the simulator the full DataTimeout to deliver its first numeric frame before
            // Read drops the connection.
            _lastFrame = DateTimeOffset.UtcNow;
            if (!Subscribe())
            {
                // Closes the partly configured handle without setting either flag, so the next
                // Read retries the whole setup.
                Dispose();
                return false;
            }

            return true;
        }
        catch (DllNotFoundException)
        {
            // A missing library, missing entry point or wrong-architecture image is treated as
            // permanent for this instance.
            _libraryMissing = true;
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            _libraryMissing = true;
            return false;
        }
        catch (BadImageFormatException)
        {
            _libraryMissing = true;
            return false;
        }
    }

    // Once per second, whether or not anything changed. The numeric values are requested as FLOAT64, the title as
    // a fixed-length string.
    private bool Subscribe()
    {
        foreach (SimConnectInterop.SimVariable variable in SimConnectInterop.Numeric)
        {
            if (!SimConnectInterop.Succeeded(SimConnectInterop.SimConnect_AddToDataDefinition(
                    _handle, NumericDefinition, variable.Name, variable.Unit, SimConnectInterop.DataTypeFloat64, 0f, SimConnectInterop.Unused)))
            {
                return false;
            }
        }

        // Evaluation short-circuits: the title definition, then the numeric request, then the
        // title request, with the first failure returning false.
        return SimConnectInterop.Succeeded(SimConnectInterop.SimConnect_AddToDataDefinition(
                   _handle, TitleDefinition, "TITLE", null, SimConnectInterop.DataTypeString256, 0f, SimConnectInterop.Unused))
               && Request(NumericRequest, NumericDefinition)
               && Request(TitleRequest, TitleDefinition);
    }

    private bool Request(uint requestId, uint definitionId)
    {
        return SimConnectInterop.Succeeded(SimConnectInterop.SimConnect_RequestDataOnSimObject(
            _handle, requestId, definitionId, SimConnectInterop.ObjectIdUser, SimConnectInterop.PeriodSecond, 0, 0, 0, 0));
    }

    private void Pump()
    {
        try
        {
            for (int index = 0; index < MaxDrain; index++)
            {
                // A failing call or a null pointer is taken as an empty queue.
                if (!SimConnectInterop.Succeeded(SimConnectInterop.SimConnect_GetNextDispatch(
                        _handle, out IntPtr data, out uint size)) || data == IntPtr.Zero)
                {
                    return;
                }

                // Receive returns false after it may have closed the handle, so draining stops
                // instead of calling GetNextDispatch on a zero handle.
                if (!Receive(data, size))
                {
                    return;
                }
            }
        }
        catch (Exception exception) when (IsNativeFailure(exception))
        {
            // The native call itself failed, so the handle is only dropped, not closed.
            Forget();
        }
    }

    private bool Receive(IntPtr data, uint size)
    {
        if (size < Marshal.SizeOf<SimConnectInterop.Recv>())
        {
            return false;
        }

        SimConnectInterop.Recv header = Marshal.PtrToStructure<SimConnectInterop.Recv>(data);
        if (header.Id == SimConnectInterop.RecvIdNull)
        {
            return false;
        }

        if (header.Id == SimConnectInterop.RecvIdQuit)
        {
            Dispose();
            return false;
        }

        if (header.Id == SimConnectInterop.RecvIdException)
        {
            return Reject(data, size);
        }

        // Other message kinds and data frames too short for their header are skipped, and draining
        // continues.
        if (header.Id != SimConnectInterop.RecvIdSimObjectData
            || size < Marshal.SizeOf<SimConnectInterop.RecvSimObjectData>())
        {
            return true;
        }

        SimConnectInterop.RecvSimObjectData frame =
            Marshal.PtrToStructure<SimConnectInterop.RecvSimObjectData>(data);
        IntPtr payload = IntPtr.Add(data, SimConnectInterop.DataOffset);
        switch (frame.RequestId)
        {
            case NumericRequest:
                ReadNumeric(payload, size, frame.DefineCount);
                break;
            case TitleRequest:
                ReadTitle(payload, size);
                break;
        }

        return true;
    }

    // A definition the runtime does not recognise is not retried for the rest of the process; any other
    // exception only closes the connection.
    private bool Reject(IntPtr data, uint size)
    {
        if (size >= Marshal.SizeOf<SimConnectInterop.RecvException>())
        {
            SimConnectInterop.RecvException exception =
                Marshal.PtrToStructure<SimConnectInterop.RecvException>(data);
            // Only the unrecognised-name code sets the flag, and once set it stays set; any other
            // exception only closes the connection.
            _definitionRejected = _definitionRejected
                                  || exception.Exception
                                  == SimConnectInterop.ExceptionNameUnrecognized;
        }

        Dispose();
        return false;
    }

    private void ReadNumeric(IntPtr payload, uint size, uint elements)
    {
        int count = SimConnectInterop.Numeric.Length;
        // With 10 numeric variables, DefineCount must be 10 and size at least DataOffset + 80
        // bytes. Otherwise the frame is ignored, the previous values are kept, and _lastFrame is
        // not refreshed.
        if (elements != count || size < SimConnectInterop.DataOffset + (count * sizeof(double)))
        {
            return;
        }

        double[] values = new double[count];
        Marshal.Copy(payload, values, 0, count);
        _values = values;
        _receivedAt = DateTimeOffset.UtcNow;
        _lastFrame = _receivedAt;
    }

    private void ReadTitle(IntPtr payload, uint size)
    {
        if (size < SimConnectInterop.DataOffset + TitleLength)
        {
            return;
        }

        // The fixed field is cut at its first NUL and trimmed; an empty result is stored as null,
        // so the snapshot gets no title.
        string field = Marshal.PtrToStringAnsi(payload, TitleLength) ?? string.Empty;
        int end = field.IndexOf('\0');
        string title = (end >= 0 ? field[..end] : field).Trim();
        _title = title.Length > 0 ? title : null;
    }

    private void Forget()
    {
        _handle = IntPtr.Zero;
        _values = null;
        _title = null;
    }

    private static bool IsNativeFailure(Exception exception)
    {
        // Only these exception types count as native failures; any other exception propagates to
        // the caller.
        return exception is COMException or SEHException or ObjectDisposedException;
    }
}
