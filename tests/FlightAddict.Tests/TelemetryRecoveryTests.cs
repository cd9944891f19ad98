using FlightAddict.Backend;
using Xunit;

namespace FlightAddict.Tests;

public sealed class TelemetryRecoveryTests
{
    [Fact]
    public void ReconnectsOnlyWhenSilentWhileTheSimulatorShouldBeSending()
    {
        Assert.True(TelemetryRecovery.ShouldReconnect(11, 0, false, 1, false));
        Assert.True(TelemetryRecovery.ShouldReconnect(11, 0, false, -1, false)); // sim state not known yet
        Assert.False(TelemetryRecovery.ShouldReconnect(9, 0, false, 1, false)); // a 5 s poll is not a stall
        Assert.False(TelemetryRecovery.ShouldReconnect(11, 4, false, 1, false)); // paused
        Assert.False(TelemetryRecovery.ShouldReconnect(11, 0, true, 1, false)); // flight quit
        Assert.False(TelemetryRecovery.ShouldReconnect(11, 0, false, 0, false)); // sim stopped
        Assert.False(TelemetryRecovery.ShouldReconnect(11, 0, false, 1, true)); // held off
    }
}
