/*
 * Starts the backend: it wires a WebSocket server to a SimConnect service so that each simulator
 * event is rebroadcast to clients under its own message name, and client JSON messages drive the
 * poll rate and airport facility requests. The server's port is written to a temp file, the
 * service is started, and the process waits until Ctrl+C or process exit cancels the token, after
 * which the service is disposed before the server.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FlightAddict.Backend;

const int PORT = 8790;

var cts = new CancellationTokenSource();
// Setting e.Cancel keeps Ctrl+C from killing the process, so the wait below ends normally and the
// finally block runs.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => cts.Cancel();

var wsServer = new WsServer(PORT);
var simService = new SimConnectService();

// These delegates let the server read current simulator state on demand rather than waiting for a
// broadcast.
wsServer.GetSimConnectedSnapshot = () => simService.IsConnected;
wsServer.GetSimSessionIdSnapshot = () => simService.CrashSessionId;
wsServer.GetTelemetrySnapshot = () => simService.Telemetry.Last;
simService.OnConnectionDiagnostic += data => wsServer.BroadcastObject("connectionDiagnostic", new { data, telemetry = simService.Telemetry.Last });

simService.OnFlightData += data => wsServer.Broadcast(data, simService.Telemetry.Last);

simService.OnCrash += info =>
    wsServer.BroadcastObject("simCrash", info);

simService.OnConnected += () =>
    wsServer.BroadcastObject("simConnected", new { crashSessionId = simService.CrashSessionId });

simService.OnDisconnected += () =>
    wsServer.BroadcastStatus("simDisconnected");

simService.OnSessionStarted += () =>
    wsServer.BroadcastObject("simSessionStarted", new { crashSessionId = simService.CrashSessionId });

simService.OnSessionEnded += () =>
    wsServer.BroadcastStatus("simSessionEnded");

simService.OnPauseEx1 += val =>
    wsServer.BroadcastWithValue("simPauseEx1", val);

simService.OnSimState += val =>
    wsServer.BroadcastWithValue("simState", val);

simService.OnAirportFacility += payload =>
    wsServer.BroadcastObject("airportFacilityResult", payload);

// Branches are tried in order and the first whose type and required fields match runs; messages
// with other types or missing fields are dropped. A field of the wrong JSON kind makes GetString
// throw, which the catch also swallows.
wsServer.OnClientMessage += raw =>
{
    try
    {
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        if (root.TryGetProperty("type", out var t) &&
            t.GetString() == "setPollRate" &&
            root.TryGetProperty("value", out var valEl) &&
            valEl.TryGetInt32(out var ms))
        {
            simService.SetPollIntervalMs(ms);
        }
        else if (root.TryGetProperty("type", out t) &&
                 t.GetString() == "airportFacilityRequest" &&
                 root.TryGetProperty("icao", out var icaoEl) &&
                 root.TryGetProperty("requestId", out var requestIdEl))
        {
            simService.RequestAirportFacility(icaoEl.GetString() ?? "", requestIdEl.GetString() ?? "");
        }
        else if (root.TryGetProperty("type", out t) &&
                 t.GetString() == "airportFacilityScanRequest" &&
                 root.TryGetProperty("icao", out var scanIcaoEl) &&
                 root.TryGetProperty("requestId", out var scanRequestIdEl))
        {
            simService.RequestAirportFacilityScan(scanIcaoEl.GetString() ?? "", scanRequestIdEl.GetString() ?? "");
        }
    }
    catch
    {
        // malformed client message — ignore
    }
};

// The port returned by Start, not PORT itself, is the one written and printed.
var port = wsServer.Start();

// 포트를 임시 파일에 기록
File.WriteAllText(
    Path.Combine(Path.GetTempPath(), "flightaddict.port"),
    port.ToString()
);

// Started after the server is listening, with every handler already attached above.
simService.Start();

Console.WriteLine($"FlightAddict Backend running on ws://localhost:{port}");
Console.WriteLine("MSFS 2024가 실행되면 자동으로 연결됩니다. 종료: Ctrl+C");

try
{
    await Task.Delay(Timeout.Infinite, cts.Token);
}
catch (OperationCanceledException) { }
finally
{
    Console.WriteLine("[Backend] Shutting down...");
    simService.Dispose();
    wsServer.Dispose();
    Console.WriteLine("[Backend] Goodbye.");
}
