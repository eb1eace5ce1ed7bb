/*
 * Declares the SimConnect.dll entry points, the constant values passed to or compared against
 * them, and the sequential structs that mirror the headers of received dispatch messages. Every
 * entry point returns an HRESULT that callers test with Succeeded. The Numeric list is built once
 * and is the single source of datum order: SimConnectFrame.Layout maps each name to its position,
 * so the declared definition and the read-back doubles must follow this array exactly.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VAClient.Services.SimConnect;

/// <summary>
/// The handful of SimConnect calls this capture path needs, plus the
/// wire layouts they marshal. Kept apart from <see cref="SimConnectTelemetrySource"/>
/// so nothing outside this folder speaks SimConnect.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SimConnectInterop
{
    private const string Library = "SimConnect.dll";

    /// <summary>The user's own aircraft (<c>SIMCONNECT_SIMOBJECT_TYPE_USER</c>).</summary>
    internal const uint ObjectIdUser = 0;

    /// <summary>
    /// Both this and ConfigIndexLocal are the all-ones sentinel, uint.MaxValue.
    /// </summary>
    internal const uint Unused = uint.MaxValue;
    internal const uint ConfigIndexLocal = uint.MaxValue;
    /// <summary>
    /// Only Float64 is used by the Numeric list, so every datum reads back as an 8-byte double.
    /// </summary>
    internal const uint DataTypeFloat64 = 4;
    internal const uint DataTypeString256 = 9;

    /// <summary>Once per second — the polling contract.</summary>
    internal const uint PeriodSecond = 4;

    /// <summary>
    /// Compared against Recv.Id to decide which struct the dispatch pointer holds; RecvIdNull means
    /// the queue was empty.
    /// </summary>
    internal const uint RecvIdNull = 0;
    internal const uint RecvIdException = 1;
    internal const uint RecvIdQuit = 3;
    internal const uint RecvIdSimObjectData = 8;

    /// <summary><c>SIMCONNECT_EXCEPTION_NAME_UNRECOGNIZED</c>.</summary>
    internal const uint ExceptionNameUnrecognized = 7;

    /// <summary>
    /// The dispatch buffer's data begins after its header.
    /// </summary>
    internal const int DataOffset = 40;

    /// <summary>
    /// Sizes both the per-engine datums declared below and the engine-count clamp in
    /// SimConnectFrame, so changing it changes the frame length.
    /// </summary>
    internal const int MaxEngines = 4;
    internal const int MaxInteractivePoints = 4;

    /// <summary>
    /// <c>HRESULT</c>, non-negative on success.
    /// </summary>
    [DllImport(Library, EntryPoint = "SimConnect_Open", CallingConvention = CallingConvention.StdCall)]
    internal static extern int SimConnect_Open(out nint handle,
        [MarshalAs(UnmanagedType.LPStr)] string name, nint window, uint userEventWin32,
        nint eventHandle, uint configIndex);

    [DllImport(Library, EntryPoint = "SimConnect_Close", CallingConvention = CallingConvention.StdCall)]
    internal static extern int SimConnect_Close(nint handle);

    /// <summary>
    /// Each call appends one datum to the definition, so calling it in Numeric order fixes the
    /// frame layout.
    /// </summary>
    [DllImport(Library, EntryPoint = "SimConnect_AddToDataDefinition", CallingConvention = CallingConvention.StdCall)]
    internal static extern int SimConnect_AddToDataDefinition(nint handle, uint defineId,
        [MarshalAs(UnmanagedType.LPStr)] string datumName, [MarshalAs(UnmanagedType.LPStr)] string unitsName,
        uint datumType, float epsilon, uint datumId);

    /// <summary>
    /// The period argument takes PeriodSecond and objectId takes ObjectIdUser for one-second
    /// snapshots of the user's aircraft.
    /// </summary>
    [DllImport(Library, EntryPoint = "SimConnect_RequestDataOnSimObject", CallingConvention = CallingConvention.StdCall)]
    internal static extern int SimConnect_RequestDataOnSimObject(nint handle, uint requestId,
        uint defineId, uint objectId, uint period, uint flags, uint origin, uint interval, uint limit);

    /// <summary>
    /// Non-blocking: <c>SIMCONNECT_RECV_ID_NULL</c> (no result) still
    /// returns <c>S_OK</c>, so the poll loop drains with a short sleep
    /// rather than latching a dead connection on an empty queue.
    /// </summary>
    [DllImport(Library, EntryPoint = "SimConnect_GetNextDispatch", CallingConvention = CallingConvention.StdCall)]
    internal static extern int SimConnect_GetNextDispatch(nint handle, out nint data, out uint size);

    /// <summary>
    /// This header is the common prefix of the other two structs: read it first, then reinterpret
    /// the same pointer once Id is known.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Recv
    {
        public uint Size;
        public uint Version;
        public uint Id;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RecvException
    {
        public uint Size;
        public uint Version;
        public uint Id;
        /// <summary>
        /// Compared with ExceptionNameUnrecognized to tell a datum name the sim does not know from
        /// other failures.
        /// </summary>
        public uint Exception;
        public uint SendId;
        public uint Index;
    }

    /// <summary>
    /// Ten uint fields take 4 bytes each, which gives 40 bytes and matches DataOffset, so the
    /// doubles begin right after DefineCount.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RecvSimObjectData
    {
        public uint Size;
        public uint Version;
        public uint Id;
        public uint RequestId;
        public uint ObjectId;
        public uint DefineId;
        public uint Flags;
        public uint EntryNumber;
        public uint OutOf;
        public uint DefineCount;
    }

    /// <summary>
    /// Datum names and units, declared in this exact order — this
    /// array's order IS the <see cref="SimConnectFrame"/> read-back
    /// layout.
    /// </summary>
    internal readonly record struct SimVariable(string Name, string Unit);

    internal static readonly SimVariable[] Numeric = BuildNumeric();

    private static SimVariable[] BuildNumeric()
    {
        // The capacity of 31 matches the fixed entries; the loops below raise the total to 31 +
        // 4×2 + 4 = 43.
        List<SimVariable> variables = new(31);
        variables.AddRange([
            new SimVariable("PLANE LATITUDE", "degrees"),
            new SimVariable("PLANE LONGITUDE", "degrees"),
            new SimVariable("PLANE HEADING DEGREES TRUE", "degrees"),
            new SimVariable("PLANE HEADING DEGREES MAGNETIC", "degrees"),
            new SimVariable("PLANE PITCH DEGREES", "degrees"),
            new SimVariable("PLANE BANK DEGREES", "degrees"),
            new SimVariable("G FORCE", "Gforce"),
            new SimVariable("OVERSPEED WARNING", "Bool"),
            new SimVariable("STALL WARNING", "Bool"),
            new SimVariable("AIRSPEED INDICATED", "knots"),
            new SimVariable("GROUND VELOCITY", "knots"),
            new SimVariable("VERTICAL SPEED", "feet/minute"),
            new SimVariable("PLANE ALTITUDE", "feet"),
            new SimVariable("PLANE ALT ABOVE GROUND MINUS CG", "feet"),
            new SimVariable("GROUND ALTITUDE", "feet"),
            new SimVariable("SIM ON GROUND", "Bool"),
            new SimVariable("GEAR TOTAL PCT EXTENDED", "percent"),
            new SimVariable("FLAPS HANDLE PERCENT", "percent over 100"),
            new SimVariable("SPOILERS HANDLE POSITION", "percent over 100"),
            new SimVariable("SPOILER AVAILABLE", "Bool"),
            new SimVariable("BRAKE PARKING POSITION", "Bool"),
            new SimVariable("LIGHT NAV", "Bool"),
            new SimVariable("LIGHT BEACON", "Bool"),
            new SimVariable("LIGHT LANDING", "Bool"),
            new SimVariable("LIGHT TAXI", "Bool"),
            new SimVariable("LIGHT STROBE", "Bool"),
            new SimVariable("TRANSPONDER CODE:1", "Bco16"),
            new SimVariable("FUEL TOTAL QUANTITY WEIGHT", "pounds"),
            new SimVariable("DESIGN CRUISE ALT", "feet"),
            // the loop bound, read back in the same frame as the
            // engine datums it sizes
            new SimVariable("NUMBER OF ENGINES", "number"),
            new SimVariable("PUSHBACK STATE", "Enum"),
        ]);
        // The engine pairs interleave, giving N2:1 at index 31, throttle:1 at 32 and N2:2 at 33;
        // lookups go by name, so only agreement with the declaration order matters.
        for (int engine = 1; engine <= MaxEngines; engine++)
        {
            variables.Add(new($"TURB ENG N2:{engine}", "percent"));
            variables.Add(new($"GENERAL ENG THROTTLE LEVER POSITION:{engine}", "percent"));
        }
        // These fill indexes 39 through 42, which SimConnectFrame scans to decide whether any door
        // is open.
        for (int point = 1; point <= MaxInteractivePoints; point++)
            variables.Add(new($"INTERACTIVE POINT OPEN:{point}", "percent over 100"));
        return [.. variables];
    }

    /// <summary>
    /// Per the HRESULT convention, any non-negative value succeeds, so both 0 and 1 pass while
    /// negative failure codes do not.
    /// </summary>
    internal static bool Succeeded(int result) => result >= 0;
}
