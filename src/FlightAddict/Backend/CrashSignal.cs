/*
 * Keeps at most one pending crash report per airborne period: ReportCrash stores a record stamped
 * by the injected millisecond clock and returns false while one is held, and ObserveGround clears
 * it only on a ground-to-air transition.
 */
using System;

namespace FlightAddict.Backend;

public sealed class CrashSignal
{
    private bool? previousGround;
    private readonly Func<long> now;
    public string SessionId { get; } = Guid.NewGuid().ToString("N");

    public CrashSignal(Func<long>? clock = null)
    {
        now = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public object? Signal { get; private set; }

    public void ObserveGround(bool ground)
    {
        if (previousGround == true && !ground) Signal = null;
        previousGround = ground;
    }

    public bool ReportCrash(string source)
    {
        if (Signal != null) return false;
        Signal = new
        {
            id = Guid.NewGuid().ToString("N"),
            source,
            sessionId = SessionId,
            occurredAt = now(),
        };
        return true;
    }
}
