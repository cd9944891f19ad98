/*
 * Maintains a SimConnect link to the simulator, polls it on a timer, and republishes flight
 * telemetry, session, pause, crash and airport-facility results as .NET events. A
 * System.Timers.Timer drives OnTick, which connects when disconnected (at most once a second).
 * Otherwise OnTick expires facility requests, asks for user-aircraft data and the "Sim" state, and
 * pumps ReceiveMessage so the registered handlers run. Connection state, the single pending
 * facility request and the scan table are shared by the tick, the public request methods and
 * Dispose. Access is serialised by connectionGate, and scans are also guarded by
 * scanAirportFacilitiesLock. Start must be called before anything polls or connects.
 */
using FlightAddict.Backend.Models;
using Microsoft.FlightSimulator.SimConnect;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System;
using System.Threading;
using System.Timers;

namespace FlightAddict.Backend;

public class SimConnectService : IDisposable
{
    /// <summary>
    /// Flow-event id compared in the OnRecvFlowEvent handler to raise a crash report with source
    /// "FLOW".
    /// </summary>
    private const SIMCONNECT_FLOW_EVENT CrashFlowEvent = (SIMCONNECT_FLOW_EVENT)16;

    /// <summary>
    /// Live connection; null whenever disconnected, and set to null before the old handle is
    /// disposed.
    /// </summary>
    private SimConnect? sc;
    public TelemetryTrace Telemetry { get; } = new();
    /// <summary>
    /// Serialises connect, poll, requests and Dispose; OnTick only tries to take it, so overlapping
    /// timer callbacks are dropped rather than queued.
    /// </summary>
    private readonly object connectionGate = new();
    /// <summary>
    /// -1 means no "Sim" state reply yet since the last connect; otherwise it holds the dwInteger
    /// from OnSystemState.
    /// </summary>
    private int simState = -1;
    private bool disposed;    // set when Dispose() runs
    /// <summary>
    /// Stopwatch timestamp of the last sign of life: telemetry, a pause change, a session start or
    /// a connect.
    /// </summary>
    private long lastTelemetryTick;
    private uint pauseFlags;
    private bool sessionEnded;
    /// <summary>
    /// Last HResult reported as a connect diagnostic, so a repeated identical failure is reported
    /// only once; cleared on a successful connect.
    /// </summary>
    private int? lastConnectError;
    private int? lastSimError;
    private volatile bool scConnected; // accessed by Broadcast() from background thread
    private System.Timers.Timer? tickTimer;
    /// <summary>
    /// Stopwatch timestamp; starting at 0 makes the elapsed time huge, so the first tick connects
    /// immediately.
    /// </summary>
    private long lastConnectAttempt;
    private readonly object scanAirportFacilitiesLock = new();
    /// <summary>
    /// The single non-scan facility request in flight; at most one exists at a time.
    /// </summary>
    private AirportFacilityCollector? pendingAirportFacility;
    /// <summary>
    /// Concurrent scan requests keyed by the SimConnect request id handed out from
    /// nextScanAirportRequestId.
    /// </summary>
    private readonly Dictionary<uint, AirportFacilityCollector> scanAirportFacilities = [];
    /// <summary>
    /// Ids handed to scans; the facility handlers route every id other than REQ.AIRPORT_FACILITY to
    /// the scan table.
    /// </summary>
    private uint nextScanAirportRequestId = 10000;
    /// <summary>
    /// Replaced on each connect and each session start so crash state does not carry over.
    /// </summary>
    private CrashSignal crashSignal = new();

    /// <summary>
    /// Tears the link down by clearing sc and scConnected before disposing, so nothing reuses the
    /// old handle, and swallows dispose errors. It then fails the pending request and every scan
    /// with "not-connected". Outstanding scans are gathered under the scan lock but reported after
    /// it is released. The diagnostic and OnDisconnected fire only if the link had been up, so a
    /// failed connect attempt stays quiet here.
    /// </summary>
    private void ReleaseConnection(string cause, int? exceptionCode = null)
    {
        var previousConnection = sc;
        sc = null;
        var wasConnected = scConnected;
        scConnected = false;
        try { previousConnection?.Dispose(); } catch { }
        var pending = pendingAirportFacility;
        pendingAirportFacility = null;
        AirportFacilityCollector[] scans;
        lock (scanAirportFacilitiesLock)
        {
            scans = scanAirportFacilities.Values.ToArray();
            scanAirportFacilities.Clear();
        }
        if (pending != null)
            OnAirportFacility?.Invoke(AirportFacilityCollector.Failure(pending.ClientRequestId, "not-connected"));
        foreach (var scan in scans)
            OnAirportFacility?.Invoke(AirportFacilityCollector.Failure(scan.ClientRequestId, "not-connected"));
        if (wasConnected)
        {
            OnConnectionDiagnostic?.Invoke(new { cause, exceptionCode });
            OnDisconnected?.Invoke();
        }
    }

    /// <summary>
    /// Read from whichever crashSignal is current, so it follows replacements on connect and
    /// session start.
    /// </summary>
    public string? CrashSessionId => crashSignal.SessionId;

    /// <summary>
    /// Payloads are anonymous objects with cause and exceptionCode members.
    /// </summary>
    public event Action<object>? OnConnectionDiagnostic;
    public event Action<object>? OnCrash;

    public event Action<FlightData>? OnFlightData;
    public event Action? OnConnected;
    public event Action? OnDisconnected;
    public event Action? OnSessionStarted;       // Sim |=1 — new session/reset, wipe buffer
    public event Action? OnSessionEnded;          // Sim |=0 — quit flight
    public event Action<uint>? OnPauseEx1;         // Pause_EX1 bitmask — any non-zero value = paused
    public event Action<uint>? OnSimState;         // Reply to System State "Sim" request
    public event Action<object>? OnAirportFacility;
    public bool IsConnected => scConnected; // thread-safe: simple bool property, no lock needed

    /// <summary>
    /// Calling it again, or after Dispose, does nothing. The first connect happens on the first
    /// tick, about a second later, not here.
    /// </summary>
    public void Start()
    {
        lock (connectionGate)
        {
            if (disposed) return;
            if (tickTimer is not null) return;

            tickTimer = new System.Timers.Timer(1000);
            tickTimer.Elapsed += OnTick;
            tickTimer.AutoReset = true;
            tickTimer.Start();

            Console.WriteLine("[SimConnect] Timer started — polling every 1000ms");
        }
    }

    /// <summary>
    /// Change poll interval at runtime. 20ms (fast) to 5000ms.
    /// </summary>
    public void SetPollIntervalMs(int ms)
    {
        lock (connectionGate)
        {
            if (disposed) return;
            if (tickTimer is null) return;
            // Out-of-range values are ignored silently: 10 leaves the interval unchanged, while 20
            // is applied. The method is also a no-op before Start.
            if (ms < 20 || ms > 5000) return;
            tickTimer.Interval = ms;
            Console.WriteLine($"[SimConnect] Poll interval changed to {ms}ms");
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread each time the timer elapses. Connect attempts stay throttled to
    /// once per second even at a 20 ms interval, because of lastConnectAttempt.
    /// </summary>
    private void OnTick(object? sender, ElapsedEventArgs e)
    {
        // If the previous tick, a request or Dispose still holds the gate, this tick is skipped.
        if (!Monitor.TryEnter(connectionGate))
            return;
        try
        {
            // Dispose may have run after the timer had already queued this callback.
            if (disposed)
                return;
            if (!scConnected)
            {
                if (Stopwatch.GetElapsedTime(lastConnectAttempt).TotalSeconds >= 1.0)
                {
                    lastConnectAttempt = Stopwatch.GetTimestamp();
                    TryConnect();
                }
                return;
            }
            // Names the step in progress so a failure is reported as, for example,
            // "RECEIVE_ERROR".
            var stage = "COLLECTOR";
            try
            {
                List<AirportFacilityCollector>? expired = null;
                // Expired scans are removed under the lock, and their failure events are raised
                // after it is released.
                lock (scanAirportFacilitiesLock)
                {
                    var expiredIds = scanAirportFacilities.Where(pair => DateTime.UtcNow >= pair.Value.DeadlineUtc)
                        .Select(pair => pair.Key).ToArray();
                    if (expiredIds.Length > 0)
                        expired = expiredIds.Select(id => scanAirportFacilities.Remove(id, out var expiredPending) ? expiredPending : null)
                            .Where(expiredPending => expiredPending != null).Cast<AirportFacilityCollector>().ToList();
                }
                // Expired scans report "not-found", unlike the single request below, which reports
                // "timeout".
                if (expired != null)
                    foreach (var timedOut in expired)
                        OnAirportFacility?.Invoke(AirportFacilityCollector.Failure(timedOut.ClientRequestId, "not-found"));
                var timedOutPending = pendingAirportFacility;
                if (timedOutPending != null && DateTime.UtcNow >= timedOutPending.DeadlineUtc)
                {
                    pendingAirportFacility = null;
                    Console.WriteLine($"[Facilities] timeout icao={timedOutPending.Icao} requestId={timedOutPending.ClientRequestId} messages={timedOutPending.DataMessageCount}");
                    OnAirportFacility?.Invoke(AirportFacilityCollector.Failure(timedOutPending.ClientRequestId, "timeout"));
                }
                stage = "REQUEST";
                // Requests one fresh data block for the user aircraft per tick; the reply arrives
                // through OnSimData.
                sc!.RequestDataOnSimObjectType(REQ.FLIGHT, DEF.FLIGHT, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
                sc.RequestSystemState(REQ.SIM_STATE, "Sim");
                stage = "RECEIVE";
                // Handlers registered in TryConnect run during this call, while connectionGate is
                // still held.
                sc.ReceiveMessage();
                // Measured after ReceiveMessage, so data that just arrived has already refreshed
                // lastTelemetryTick. The reconnect rule itself lives in TelemetryRecovery;
                // OnSimData, OnSimEvent and OnSystemState keep its inputs current.
                var secondsWithoutTelemetry = Stopwatch.GetElapsedTime(lastTelemetryTick).TotalSeconds;
                if (TelemetryRecovery.ShouldReconnect(secondsWithoutTelemetry, pauseFlags, sessionEnded, simState, false))
                {
                    ReleaseConnection("TELEMETRY_STALLED");
                }
            }
            catch (Exception ex)
            {
                // Any throw from a SimConnect call drops the link, and a later tick reconnects.
                Console.WriteLine("[SimConnect] Connection lost — will retry");
                ReleaseConnection($"{stage}_ERROR", ex.HResult);
            }
        }
        finally { Monitor.Exit(connectionGate); }
    }

    /// <summary>
    /// Builds a fresh connection: it defines the flight data block and the facility tree, wires
    /// handlers and subscribes to events. Only then does it reset the per-connection state and mark
    /// the link up. If any step throws, scConnected stays false and the half-built handle is
    /// disposed through ReleaseConnection.
    /// </summary>
    private void TryConnect()
    {
        try
        {
            sc = new SimConnect("FlightAddict", IntPtr.Zero, 0, null, 0);

            // ── Define flight data struct (REQ:0) ─────────────────────
            // UNITS and data types must match FlightData.cs, or fields arrive misaligned.
            sc.AddToDataDefinition(DEF.FLIGHT, "PLANE LATITUDE",       "degrees",            SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "PLANE LONGITUDE",      "degrees",            SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "PLANE ALTITUDE",       "feet",               SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "PLANE ALT ABOVE GROUND","feet",              SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "GROUND VELOCITY",      "knots",              SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "SIM ON GROUND",        "bool",               SIMCONNECT_DATATYPE.INT32,   0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "AMBIENT IN CLOUD",     "bool",               SIMCONNECT_DATATYPE.INT32,   0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "ATC TYPE",             null,                 SIMCONNECT_DATATYPE.STRING64, 0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "ATC MODEL",            null,                 SIMCONNECT_DATATYPE.STRING64, 0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "TITLE",                null,                 SIMCONNECT_DATATYPE.STRING256, 0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "VERTICAL SPEED",       "feet per minute",    SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "PLANE HEADING DEGREES TRUE", "degrees",      SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "G FORCE",              "GForce",             SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            // Simulation rate and slew state
            sc.AddToDataDefinition(DEF.FLIGHT, "SIMULATION RATE",      "number",             SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "IS SLEW ACTIVE",       "bool",               SIMCONNECT_DATATYPE.INT32,   0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "LIVERY NAME",           null,                 SIMCONNECT_DATATYPE.STRING256, 0, SimConnect.SIMCONNECT_UNUSED);
            sc.AddToDataDefinition(DEF.FLIGHT, "LIVERY FOLDER",         null,                 SIMCONNECT_DATATYPE.STRING256, 0, SimConnect.SIMCONNECT_UNUSED);

            // Binds DEF.FLIGHT to FlightData so OnSimData can cast dwData[0] directly; the field
            // order above is the struct's layout.
            sc.RegisterDataDefineStruct<FlightData>(DEF.FLIGHT);
            ConfigureAirportFacilityDefinition(sc);

            sc.OnRecvSimobjectDataBytype += OnSimData;
            sc.OnRecvFacilityData += OnFacilityData;
            sc.OnRecvFacilityDataEnd += OnFacilityDataEnd;
            sc.OnRecvException += OnSimError;
            sc.OnRecvEvent += OnSimEvent;

            // Flow event reporting a crash. Subscription failure is non-fatal,
            // the "Crashed" system event covers crashes on its own.
            sc.OnRecvFlowEvent += (_, data) =>
            {
                if (data.FlowEvent == CrashFlowEvent)
                    ReportCrash("FLOW");
            };
            // Fresh crash state per connection, in place before any crash event can be delivered.
            crashSignal = new();
            sc.OnRecvSystemState += OnSystemState;
            sc.SubscribeToSystemEvent(EVENT.CRASHED, "Crashed");
            try
            {
                sc.SubscribeToFlowEvent();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SimConnect] Flow subscription failed: " + ex.Message);
            }
            // Subscribe to Sim System Event — fires on session start/end
            sc.SubscribeToSystemEvent(EVENT.SIM, "Sim");
            // Subscribe to Pause_EX1 — bitmask: any non-zero value means something is paused
            sc.SubscribeToSystemEvent(EVENT.PAUSE_EX1, "Pause_EX1");

            // Starts the stall clock at connect time so the reconnect check does not fire at once
            // on an old timestamp.
            lastTelemetryTick = Stopwatch.GetTimestamp();
            pauseFlags = 0;
            sessionEnded = false;
            simState = -1;
            scConnected = true;
            lastConnectError = null;
            lastSimError = null;
            Console.WriteLine("[SimConnect] Connected to MSFS 2024");
            OnConnected?.Invoke();
        }
        catch (Exception ex)
        {
            // A repeated failure with the same HResult is reported once rather than on every
            // one-second attempt.
            if (lastConnectError != ex.HResult)
            {
                lastConnectError = ex.HResult;
                OnConnectionDiagnostic?.Invoke(new { cause = "CONNECT_ERROR", exceptionCode = ex.HResult });
            }

            ReleaseConnection("CONNECT_ERROR", ex.HResult);
        }
    }

    /// <summary>
    /// Starts the single facility lookup. Every rejection is answered synchronously through
    /// OnAirportFacility; success later arrives via OnFacilityDataEnd, or a timeout comes from
    /// OnTick. A second call while one is pending gets "busy".
    /// </summary>
    public void RequestAirportFacility(string icao, string clientRequestId)
    {
        lock (connectionGate)
        {
            if (disposed) return;
            if (!scConnected || sc == null)
            {
                Console.WriteLine($"[Facilities] rejected not-connected icao={icao} requestId={clientRequestId}");
                OnAirportFacility?.Invoke(AirportFacilityCollector.Failure(clientRequestId, "not-connected"));
                return;
            }
            if (pendingAirportFacility != null)
            {
                Console.WriteLine($"[Facilities] rejected busy icao={icao} requestId={clientRequestId}");
                OnAirportFacility?.Invoke(AirportFacilityCollector.Failure(clientRequestId, "busy"));
                return;
            }
            // Length is checked before trimming: " kjfk " (6 chars) passes and is sent as "KJFK".
            if (string.IsNullOrWhiteSpace(icao) || icao.Length > 8)
            {
                Console.WriteLine($"[Facilities] rejected invalid-icao icao={icao} requestId={clientRequestId}");
                OnAirportFacility?.Invoke(AirportFacilityCollector.Failure(clientRequestId, "unavailable"));
                return;
            }
            var pending = new AirportFacilityCollector(clientRequestId, icao.Trim().ToUpperInvariant());
            // Set before the send so replies pumped by a later ReceiveMessage find it; cleared
            // again if the send throws.
            pendingAirportFacility = pending;
            try
            {
                sc.RequestFacilityData(DEF.AIRPORT_FACILITY, REQ.AIRPORT_FACILITY, pending.Icao, "");
                Console.WriteLine($"[Facilities] requested icao={pending.Icao} requestId={clientRequestId}");
            }
            catch (Exception ex)
            {
                pendingAirportFacility = null;
                Console.WriteLine($"[Facilities] request-error icao={pending.Icao} requestId={clientRequestId} error={ex.Message}");
                OnAirportFacility?.Invoke(AirportFacilityCollector.Failure(clientRequestId, "unavailable"));
            }
        }
    }

    /// <summary>
    /// Like RequestAirportFacility but without the busy check. Each call gets its own request id
    /// and a 2-second deadline, after which OnTick reports "not-found". Invalid input is reported
    /// as "unavailable" without logging.
    /// </summary>
    public void RequestAirportFacilityScan(string icao, string clientRequestId)
    {
        lock (connectionGate)
        {
            if (disposed) return;
            if (!scConnected || sc == null)
            {
                OnAirportFacility?.Invoke(AirportFacilityCollector.Failure(clientRequestId, "not-connected"));
                return;
            }
            if (string.IsNullOrWhiteSpace(icao) || icao.Length > 8)
            {
                OnAirportFacility?.Invoke(AirportFacilityCollector.Failure(clientRequestId, "unavailable"));
                return;
            }
            var pending = new AirportFacilityCollector(clientRequestId, icao.Trim().ToUpperInvariant(), TimeSpan.FromSeconds(2));
            uint requestId;
            // Registered before the send and removed again if the send throws.
            lock (scanAirportFacilitiesLock)
            {
                requestId = nextScanAirportRequestId++;
                scanAirportFacilities.Add(requestId, pending);
            }
            try
            {
                // The uint id is cast to REQ so it can travel as the request id; it comes back as
                // UserRequestId or RequestId in the handlers.
                sc.RequestFacilityData(DEF.AIRPORT_FACILITY, (REQ)requestId, pending.Icao, "");
            }
            catch (Exception)
            {
                lock (scanAirportFacilitiesLock) scanAirportFacilities.Remove(requestId);
                OnAirportFacility?.Invoke(AirportFacilityCollector.Failure(clientRequestId, "unavailable"));
            }
        }
    }

    /// <summary>
    /// Describes the facility tree to fetch: airport fields, then per runway its fields and nested
    /// approach-light and VASI children, then approaches. OPEN/CLOSE pairs must nest correctly. The
    /// registered structs must match the field lists so each received block decodes.
    /// </summary>
    private static void ConfigureAirportFacilityDefinition(SimConnect sim)
    {
        sim.AddToFacilityDefinition(DEF.AIRPORT_FACILITY, "OPEN AIRPORT");
        foreach (var name in new[] { "NAME64", "ICAO", "REGION", "CITY_STATE", "COUNTRY", "ALTITUDE", "TRANSITION_LEVEL", "TRANSITION_ALTITUDE" })
            sim.AddToFacilityDefinition(DEF.AIRPORT_FACILITY, name);
        sim.AddToFacilityDefinition(DEF.AIRPORT_FACILITY, "OPEN RUNWAY");
        foreach (var name in new[] { "ALTITUDE", "LENGTH", "SURFACE", "PRIMARY_NUMBER", "PRIMARY_DESIGNATOR", "SECONDARY_NUMBER", "SECONDARY_DESIGNATOR", "EDGE_LIGHTS", "CENTER_LIGHTS", "PRIMARY_CLOSED", "SECONDARY_CLOSED", "PRIMARY_LANDING", "SECONDARY_LANDING" })
            sim.AddToFacilityDefinition(DEF.AIRPORT_FACILITY, name);
        AddChild(sim, "PRIMARY_APPROACH_LIGHTS", "SYSTEM");
        AddChild(sim, "PRIMARY_LEFT_VASI", "TYPE");
        AddChild(sim, "PRIMARY_RIGHT_VASI", "TYPE");
        AddChild(sim, "SECONDARY_APPROACH_LIGHTS", "SYSTEM");
        AddChild(sim, "SECONDARY_LEFT_VASI", "TYPE");
        AddChild(sim, "SECONDARY_RIGHT_VASI", "TYPE");
        sim.AddToFacilityDefinition(DEF.AIRPORT_FACILITY, "CLOSE RUNWAY");
        sim.AddToFacilityDefinition(DEF.AIRPORT_FACILITY, "OPEN APPROACH");
        foreach (var name in new[] { "TYPE", "RUNWAY_NUMBER", "RUNWAY_DESIGNATOR" })
            sim.AddToFacilityDefinition(DEF.AIRPORT_FACILITY, name);
        sim.AddToFacilityDefinition(DEF.AIRPORT_FACILITY, "CLOSE APPROACH");
        sim.AddToFacilityDefinition(DEF.AIRPORT_FACILITY, "CLOSE AIRPORT");
        sim.RegisterFacilityDataDefineStruct<AirportFacilityData>(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT);
        sim.RegisterFacilityDataDefineStruct<RunwayFacilityData>(SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY);
        sim.RegisterFacilityDataDefineStruct<ApproachLightsFacilityData>(SIMCONNECT_FACILITY_DATA_TYPE.APPROACH_LIGHTS);
        sim.RegisterFacilityDataDefineStruct<VasiFacilityData>(SIMCONNECT_FACILITY_DATA_TYPE.VASI);
        sim.RegisterFacilityDataDefineStruct<ApproachFacilityData>(SIMCONNECT_FACILITY_DATA_TYPE.APPROACH);
    }

    /// <summary>
    /// Wraps one field in an OPEN/CLOSE pair for a child record, e.g. OPEN PRIMARY_LEFT_VASI, TYPE,
    /// CLOSE PRIMARY_LEFT_VASI.
    /// </summary>
    private static void AddChild(SimConnect sim, string child, string field)
    {
        sim.AddToFacilityDefinition(DEF.AIRPORT_FACILITY, "OPEN " + child);
        sim.AddToFacilityDefinition(DEF.AIRPORT_FACILITY, field);
        sim.AddToFacilityDefinition(DEF.AIRPORT_FACILITY, "CLOSE " + child);
    }

    /// <summary>
    /// Routes each data block to its collector: REQ.AIRPORT_FACILITY means the single request, and
    /// any other id is looked up in the scan table. Blocks for unknown, finished or expired
    /// requests are dropped. A block that fails to decode is logged and skipped, and the collector
    /// keeps the rest.
    /// </summary>
    private void OnFacilityData(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA data)
    {
        AirportFacilityCollector? pending = null;
        if (data.UserRequestId == (uint)REQ.AIRPORT_FACILITY)
            pending = pendingAirportFacility;
        else
            lock (scanAirportFacilitiesLock) scanAirportFacilities.TryGetValue(data.UserRequestId, out pending);
        if (pending == null) return;
        try { pending.Add((SIMCONNECT_FACILITY_DATA_TYPE)data.Type, data.Data[0]); }
        catch (Exception ex) { Console.WriteLine($"[Facilities] data-error icao={pending.Icao} type={data.Type} error={ex.Message}"); }
    }

    /// <summary>
    /// Completion removes the collector, clearing the single slot or the scan entry, and publishes
    /// its assembled payload. An end for a request that already timed out finds nothing and is
    /// ignored.
    /// </summary>
    private void OnFacilityDataEnd(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA_END data)
    {
        AirportFacilityCollector? pending = null;
        if (data.RequestId == (uint)REQ.AIRPORT_FACILITY)
        {
            pending = pendingAirportFacility; pendingAirportFacility = null;
        }
        else
        {
            lock (scanAirportFacilitiesLock) scanAirportFacilities.Remove(data.RequestId, out pending);
        }
        if (pending == null) return;
        Console.WriteLine($"[Facilities] complete icao={pending.Icao} requestId={pending.ClientRequestId} messages={pending.DataMessageCount}");
        OnAirportFacility?.Invoke(pending.ToPayload());
    }

    /// <summary>
    /// Ignores data for other request ids. Each accepted block refreshes the stall clock, is
    /// counted in Telemetry, and feeds the on-ground state to the crash signal before being
    /// published.
    /// </summary>
    private void OnSimData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
    {
        if (data.dwRequestID != (uint)REQ.FLIGHT) return;
        lastTelemetryTick = Stopwatch.GetTimestamp();
        var fd = (FlightData)data.dwData[0];
        Telemetry.Receive();
        crashSignal.ObserveGround(fd.OnGround == 1);
        OnFlightData?.Invoke(fd);
    }

    private void ReportCrash(string source)
    {
        // The first trigger owns the signal; later triggers cannot change
        // the session that another client may already be consuming.
        if (crashSignal.ReportCrash(source))
            OnCrash?.Invoke(crashSignal.Signal!);
    }

    /// <summary>
    /// Repeated identical exception codes produce one diagnostic until a different code arrives or
    /// a reconnect clears lastSimError; the console line is written every time.
    /// </summary>
    private void OnSimError(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
    {
        if (lastSimError != (int)data.dwException)
        {
            lastSimError = (int)data.dwException;
            OnConnectionDiagnostic?.Invoke(new { cause = "SIMCONNECT_EXCEPTION", exceptionCode = (int)data.dwException });
        }

        Console.WriteLine($"[SimConnect] Exception: dwException={data.dwException} dwSendID={data.dwSendID}");
    }

    /// <summary>
    /// Only replies to the per-tick "Sim" request are kept; simState is one of the inputs to the
    /// stall check in OnTick.
    /// </summary>
    private void OnSystemState(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data)
    {
        if (data.dwRequestID != (uint)REQ.SIM_STATE) return;
        simState = (int)data.dwInteger;
        OnSimState?.Invoke(data.dwInteger);
    }

    private void OnSimEvent(SimConnect sender, SIMCONNECT_RECV_EVENT data)
    {
        switch ((EVENT)data.uEventID)
        {
            case EVENT.SIM:
                // Only 1 counts as a start; any other value, 0 included, is treated as the flight
                // ending.
                if (data.dwData == 1)
                {
                    Console.WriteLine("[SimConnect] Sim session STARTED");
                    // New session — clear any stale crash state from the previous flight
                    crashSignal = new();
                    sessionEnded = false;
                    // Restarts the stall clock so a new session is not judged on the gap before
                    // it.
                    lastTelemetryTick = Stopwatch.GetTimestamp();
                    OnSessionStarted?.Invoke();
                }
                else
                {
                    Console.WriteLine("[SimConnect] Sim session ENDED (quit flight)");
                    sessionEnded = true;
                    OnSessionEnded?.Invoke();
                }
                break;
            case EVENT.CRASHED:
                ReportCrash("CRASHED");
                break;
            case EVENT.PAUSE_EX1:
                // Pause_EX1 bitmask: 0 = not paused. Any non-zero = something paused.
                pauseFlags = data.dwData;
                // A pause change counts as activity, so pausing or resuming restarts the stall
                // clock.
                lastTelemetryTick = Stopwatch.GetTimestamp();
                Console.WriteLine($"[SimConnect] Pause_EX1 flags={data.dwData}");
                OnPauseEx1?.Invoke(data.dwData);
                break;
        }
    }

    /// <summary>
    /// Stops the timer, unhooks OnTick and closes the connection under connectionGate, so it waits
    /// for a running tick to finish. Pending and scan requests are cleared without
    /// OnAirportFacility or OnDisconnected events. The disposed flag makes every later Start,
    /// request and tick return early.
    /// </summary>
    public void Dispose()
    {
        lock (connectionGate)
        {
            disposed = true;
            tickTimer?.Stop();
            if (tickTimer is not null) tickTimer.Elapsed -= OnTick;
            tickTimer?.Dispose();
            tickTimer = null;
            if (sc != null) { try { sc.Dispose(); } catch { } sc = null; }
            scConnected = false;
            pendingAirportFacility = null;
            lock (scanAirportFacilitiesLock) scanAirportFacilities.Clear();
            Console.WriteLine("[SimConnect] Disposed.");
        }
    }
}
