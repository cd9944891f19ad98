/*
 * Drives CrashSignal through a crash, repeated reports, a landing and a takeoff. It checks that
 * one signal object is kept per airborne period and that only a move from ground to air re-arms
 * it. The injected clock fixes occurredAt at 1234.
 */
using FlightAddict.Backend;
using Xunit;

namespace FlightAddict.Tests;

public sealed class CrashSignalTests
{
    [Fact]
    public void SignalsOncePerAirbornePeriod()
    {
        var signal = new CrashSignal(() => 1234);
        Assert.True(signal.ReportCrash("CRASHED"));
        var first = signal.Signal!;
        Assert.Equal(signal.SessionId, first.GetType().GetProperty("sessionId")!.GetValue(first));
        Assert.Equal(1234L, first.GetType().GetProperty("occurredAt")!.GetValue(first));

        // The first reading has nothing to compare with, and staying airborne re-arms nothing.
        signal.ObserveGround(false);
        signal.ObserveGround(false);
        Assert.False(signal.ReportCrash("FLOW"));
        Assert.Same(first, signal.Signal);

        // A report made on the ground is still refused.
        signal.ObserveGround(true);
        Assert.False(signal.ReportCrash("FLOW"));
        // Leaving the ground clears the stored signal, so the next report is taken.
        signal.ObserveGround(false);
        Assert.Null(signal.Signal);
        Assert.True(signal.ReportCrash("FLOW"));
        Assert.Equal("FLOW", signal.Signal!.GetType().GetProperty("source")!.GetValue(signal.Signal));
    }
}
