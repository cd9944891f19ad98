using System.Text.Json;
using Xunit;

namespace FlightAddict.Tests;

/// <summary>
/// The backend started with the simulator stand-in on a scenario that each test writes.
/// </summary>
public sealed class SimulatorTests : IAsyncLifetime
{
    private readonly string folder = Directory.CreateTempSubdirectory("flightaddict-").FullName;
    private readonly ScenarioFile scenario;
    private BackendProcess backend = null!;
    /// <summary>
    /// This is the first simConnected message, and its crashSessionId is what later crash and
    /// session messages are compared with.
    /// </summary>
    private JsonElement connected;

    public SimulatorTests() => scenario = new ScenarioFile(folder);

    public async Task InitializeAsync()
    {
        scenario.Write();
        backend = await BackendProcess.StartAsync(folder, scenario.Path);
        // Waiting here means every test body starts connected.
        connected = await backend.WaitAsync("simConnected");
    }

    public async Task DisposeAsync()
    {
        // The process is disposed first, so the backend is gone before its scenario folder is
        // deleted.
        await backend.DisposeAsync();
        Directory.Delete(folder, true);
    }

    private static JsonElement Data(JsonElement flightData, string name) => flightData.GetProperty("data").GetProperty(name);

    private static string? Cause(JsonElement diagnostic) => diagnostic.GetProperty("data").GetProperty("cause").GetString();

    /// <summary>
    /// Waits for two more samples, so that everything written before has been read.
    /// </summary>
    private Task<JsonElement> NextSampleAsync() => backend.WaitAsync("flightData", backend.All("flightData").Count + 2);

    [Fact]
    public async Task StreamsFlightDataFromTheSimvars()
    {
        Assert.NotNull(connected.GetProperty("crashSessionId").GetString());
        var first = await backend.WaitAsync("flightData");
        Assert.Equal(47.449, Data(first, "latitude").GetDouble());
        Assert.Equal("Test Plane", Data(first, "title").GetString());
        Assert.Equal(1, Data(first, "onGround").GetInt32());
        // The scenario sets no altitude simvar, yet altitude arrives as 0.
        Assert.Equal(0, Data(first, "altitude").GetDouble());
        var second = await backend.WaitAsync("flightData", 2);
        // samples reads 2 on the second flightData message, so it counts the samples sent.
        Assert.Equal(2, second.GetProperty("telemetry").GetProperty("samples").GetInt32());

        scenario.Root["simvars"]!["TITLE"] = "Changed";
        scenario.Write();
        // One sample may already have been read from the old file, which is why NextSampleAsync
        // waits for two.
        Assert.Equal("Changed", Data(await NextSampleAsync(), "title").GetString());

        await backend.SendAsync("""{"type":"setPollRate","value":100}""");
        await backend.WaitOutputAsync("Poll interval changed to 100ms");
        var before = backend.All("flightData").Count;
        await Task.Delay(1000);
        // At 100 ms one second would ideally give 10 samples, and 5 leaves room for timing.
        Assert.True(backend.All("flightData").Count - before >= 5);
    }

    [Fact]
    public async Task SignalsOneCrashUntilTheAircraftLeavesTheGround()
    {
        await backend.WaitAsync("flightData");
        scenario.Raise("""{"name":"Crashed"}""");
        var crash = await backend.WaitAsync("simCrash");
        Assert.Equal("CRASHED", crash.GetProperty("source").GetString());
        Assert.Equal(connected.GetProperty("crashSessionId").GetString(), crash.GetProperty("sessionId").GetString());

        // The aircraft is still on the ground, so this flow event must not raise a second crash.
        scenario.Raise("""{"flow":16}""");
        await NextSampleAsync();
        Assert.Single(backend.All("simCrash"));

        scenario.Root["simvars"]!["SIM ON GROUND"] = 0;
        scenario.Write();
        // Waiting for a sample makes sure the backend has seen the aircraft airborne, which
        // re-arms the signal before the next event.
        await NextSampleAsync();
        scenario.Raise("""{"flow":16}""");
        Assert.Equal("FLOW", (await backend.WaitAsync("simCrash", 2)).GetProperty("source").GetString());
    }

    [Fact]
    public async Task PassesOnSessionPauseAndSimState()
    {
        Assert.Equal(1, (await backend.WaitAsync("simState")).GetProperty("value").GetInt32());
        scenario.Raise("""{"name":"Pause_EX1","data":4}""");
        Assert.Equal(4, (await backend.WaitAsync("simPauseEx1")).GetProperty("value").GetInt32());
        scenario.Raise("""{"name":"Sim","data":0}""");
        await backend.WaitAsync("simSessionEnded");
        scenario.Raise("""{"name":"Sim","data":1}""");
        var started = await backend.WaitAsync("simSessionStarted");
        // A new session brings a new crash session id.
        Assert.NotEqual(connected.GetProperty("crashSessionId").GetString(), started.GetProperty("crashSessionId").GetString());
    }

    [Fact]
    public async Task ReportsASimulatorExceptionOncePerCode()
    {
        scenario.Raise("""{"exception":7}""");
        var diagnostic = await backend.WaitAsync("connectionDiagnostic");
        Assert.Equal("SIMCONNECT_EXCEPTION", Cause(diagnostic));
        Assert.Equal(7, diagnostic.GetProperty("data").GetProperty("exceptionCode").GetInt32());
        scenario.Raise("""{"exception":7}""");
        // Waiting for samples makes sure the repeated exception was handled before the count is
        // checked.
        await NextSampleAsync();
        Assert.Single(backend.All("connectionDiagnostic"));
    }

    [Fact]
    public async Task ReconnectsWhenTelemetryStallsUnlessPaused()
    {
        var (disconnects, connects) = (backend.All("simDisconnected").Count, backend.All("simConnected").Count);
        scenario.Root.Remove("simvars");
        scenario.Raise("""{"name":"Pause_EX1","data":4}""");
        // Twelve paused seconds must bring no diagnostic.
        await Task.Delay(12000);
        Assert.Empty(backend.All("connectionDiagnostic"));

        scenario.Raise("""{"name":"Pause_EX1","data":0}""");
        // Once the simulator is unpaused the stall is reported, and the backend drops and reopens
        // the connection.
        Assert.Equal("TELEMETRY_STALLED", Cause(await backend.WaitAsync("connectionDiagnostic", 1, 15)));
        await backend.WaitAsync("simDisconnected", disconnects + 1);
        await backend.WaitAsync("simConnected", connects + 1);
    }

    [Fact]
    public async Task DisconnectsWhenTheSimulatorClosesAndReconnectsWhenItIsBack()
    {
        var (disconnects, connects) = (backend.All("simDisconnected").Count, backend.All("simConnected").Count);
        // With the file gone, the backend reports RECEIVE_ERROR and disconnects.
        File.Delete(scenario.Path);
        Assert.Equal("RECEIVE_ERROR", Cause(await backend.WaitAsync("connectionDiagnostic")));
        await backend.WaitAsync("simDisconnected", disconnects + 1);
        scenario.Write();
        await backend.WaitAsync("simConnected", connects + 1);
    }

    /// <summary>
    /// The $$ raw string takes {{ }} for holes, so single braces stay literal JSON, and the values
    /// go in unescaped.
    /// </summary>
    private Task Lookup(string type, string icao, string requestId) =>
        backend.SendAsync($$"""{"type":"{{type}}","icao":"{{icao}}","requestId":"{{requestId}}"}""");

    [Fact]
    public async Task LooksUpAnAirport()
    {
        // Lower-case ksea still finds KSEA.
        await Lookup("airportFacilityRequest", "ksea", "a1");
        var airport = await backend.ResultAsync("a1");
        Assert.True(airport.GetProperty("found").GetBoolean());
        Assert.Equal("Seattle-Tacoma Intl", airport.GetProperty("name").GetString());
        Assert.Equal("Seattle, WA", airport.GetProperty("cityState").GetString());
        Assert.Equal("United States", airport.GetProperty("country").GetString());
        Assert.Equal(131.4, airport.GetProperty("altitudeMeters").GetDouble());
        // TRANSITION_LEVEL 0 is reported as null.
        Assert.Equal(JsonValueKind.Null, airport.GetProperty("transitionLevelMeters").ValueKind);
        // The transition altitude travels as a float, so 5486.4 is compared within 0.01.
        Assert.Equal(5486.4, airport.GetProperty("transitionAltitudeMeters").GetDouble(), 0.01);
        Assert.True(airport.GetProperty("hasOperationalRunway").GetBoolean());
        var runway = Assert.Single(airport.GetProperty("runways").EnumerateArray());
        // SURFACE 4 must read Asphalt, and below, APPROACH TYPE 4 must read ILS.
        Assert.Equal("Asphalt", runway.GetProperty("surface").GetString());
        Assert.Equal(3627, runway.GetProperty("lengthMeters").GetDouble());
        var (primary, secondary) = (runway.GetProperty("primary"), runway.GetProperty("secondary"));
        Assert.Equal(["L", "ALSF-2", "PAPI 4 / PAPI 2"], new[] { "designator", "approachLights", "vasi" }.Select(p => primary.GetProperty(p).GetString()));
        // The secondary end has only a left VASI, so its other side reads None.
        Assert.Equal(["R", "MALSR", "PAPI 4 / None"], new[] { "designator", "approachLights", "vasi" }.Select(p => secondary.GetProperty(p).GetString()));
        var approach = Assert.Single(airport.GetProperty("approaches").EnumerateArray());
        Assert.Equal("ILS", approach.GetProperty("type").GetString());

        await Lookup("airportFacilityRequest", "KBFI", "a2");
        var other = await backend.ResultAsync("a2");
        Assert.Equal("Boeing Field", other.GetProperty("name").GetString());
        // KBFI's only runway has a closed landing end and no landing at the other end.
        Assert.False(other.GetProperty("hasOperationalRunway").GetBoolean());
    }

    [Fact]
    public async Task RejectsInvalidOrConcurrentLookupsAndTimesOutAnUnknownAirport()
    {
        await Lookup("airportFacilityRequest", "", "blank");
        // Blank and nine-character ICAOs are refused as unavailable.
        await Lookup("airportFacilityRequest", "ABCDEFGHI", "long");
        Assert.Equal("unavailable", (await backend.ResultAsync("blank")).GetProperty("reason").GetString());
        Assert.Equal("unavailable", (await backend.ResultAsync("long")).GetProperty("reason").GetString());

        var started = DateTime.UtcNow;
        await Lookup("airportFacilityRequest", "ZZZZ", "unknown");
        // Sent while ZZZZ is still pending, this lookup gets busy, so airportFacilityRequest
        // handles one lookup at a time.
        await Lookup("airportFacilityRequest", "KSEA", "second");
        Assert.Equal("busy", (await backend.ResultAsync("second")).GetProperty("reason").GetString());
        Assert.Equal("timeout", (await backend.ResultAsync("unknown", 50)).GetProperty("reason").GetString());
        // The unknown airport ends in timeout only after more than 44 seconds.
        Assert.True(DateTime.UtcNow - started > TimeSpan.FromSeconds(44));
    }

    [Fact]
    public async Task ScansAirportsAtOnce()
    {
        var started = DateTime.UtcNow;
        await Lookup("airportFacilityScanRequest", "KSEA", "s1");
        await Lookup("airportFacilityScanRequest", "KBFI", "s2");
        // All three scans are sent at once and none is refused as busy.
        await Lookup("airportFacilityScanRequest", "ZZZZ", "s3");
        Assert.Equal("Seattle-Tacoma Intl", (await backend.ResultAsync("s1")).GetProperty("name").GetString());
        Assert.Equal("Boeing Field", (await backend.ResultAsync("s2")).GetProperty("name").GetString());
        // A scan reports an unknown airport as not-found rather than timing out.
        Assert.Equal("not-found", (await backend.ResultAsync("s3")).GetProperty("reason").GetString());
        // Even so, the three results take more than 1.5 seconds.
        Assert.True(DateTime.UtcNow - started > TimeSpan.FromSeconds(1.5));
    }
}
