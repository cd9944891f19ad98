using System;

namespace FlightAddict.Backend;

/// <summary>
/// Counts the flight-data samples. The poll thread writes Last whole, so socket threads that read
/// it always see one consistent sample.
/// </summary>
public sealed class TelemetryTrace
{
    private long samples;

    /// <summary>
    /// Null before the first sample.
    /// </summary>
    public object? Last { get; private set; }

    public void Receive()
    {
        samples++;
        Last = new
        {
            samples,
            lastReceivedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
    }
}
