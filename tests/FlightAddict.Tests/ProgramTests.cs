/*
 * Runs the backend as a separate process with no simulator scenario and checks that it keeps
 * serving clients. It must report itself disconnected, answer facility requests with
 * not-connected, survive malformed messages and exit cleanly on Ctrl+C. Each test gets its own
 * temp folder, which Dispose removes with its contents.
 */
using Xunit;

namespace FlightAddict.Tests;

public sealed class ProgramTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("flightaddict-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task WithoutSimulator_AnswersClientsAndStopsOnCtrlC()
    {
        await using var backend = await BackendProcess.StartAsync(folder);

        var snapshot = await backend.WaitAsync("simDisconnected");
        Assert.Null(snapshot.GetProperty("telemetry").GetString());
        var diagnostic = (await backend.WaitAsync("connectionDiagnostic")).GetProperty("data");
        Assert.Equal("CONNECT_ERROR", diagnostic.GetProperty("cause").GetString());
        Assert.Equal(-2147467259, diagnostic.GetProperty("exceptionCode").GetInt32());

        // Of these four messages only the last yields a change line, so 10, a non-number and
        // broken JSON produce none and do not stop the backend.
        await backend.SendAsync("""{"type":"setPollRate","value":10}""");
        await backend.SendAsync("""{"type":"setPollRate","value":"abc"}""");
        await backend.SendAsync("{not json");
        await backend.SendAsync("""{"type":"setPollRate","value":200}""");
        await backend.WaitOutputAsync("Poll interval changed to 200ms");
        await backend.SendAsync("""{"type":"airportFacilityRequest","icao":"KSEA","requestId":"a1"}""");
        await backend.SendAsync("""{"type":"airportFacilityScanRequest","icao":"KSEA","requestId":"s1"}""");
        // The second call waits for the second result of that type, which arrives after the first.
        var results = new[] { await backend.WaitAsync("airportFacilityResult"), await backend.WaitAsync("airportFacilityResult", 2) };
        Assert.Equal(["a1", "s1"], results.Select(r => r.GetProperty("requestId").GetString()));
        Assert.All(results, r => Assert.Equal("not-connected", r.GetProperty("reason").GetString()));

        // Connect attempts go on every second, but the unchanged error is reported only once.
        await Task.Delay(2500);
        Assert.Single(backend.All("connectionDiagnostic"));
        var output = await backend.StopAsync();
        Assert.Single(output.Split('\n'), line => line.Contains("Poll interval changed"));
        Assert.Contains("[Backend] Goodbye.", output);
    }
}
