namespace FlightAddict.Backend;

internal static class TelemetryRecovery
{
    // The slowest poll SetPollIntervalMs allows is 5000 ms, so a live connection is never silent
    // this long.
    private const double StallSeconds = 10;

    /// <summary>
    /// True when telemetry has stalled while the simulator should be sending it: nothing paused,
    /// the session not ended and the sim not stopped (simState 0). holdOff keeps the connection.
    /// </summary>
    internal static bool ShouldReconnect(double secondsWithoutTelemetry, uint pauseFlags, bool sessionEnded, int simState, bool holdOff) =>
        !holdOff && secondsWithoutTelemetry > StallSeconds && pauseFlags == 0 && !sessionEnded && simState != 0;
}
