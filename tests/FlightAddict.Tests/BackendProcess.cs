using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Xunit;

// Every backend binds the fixed port 8790, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlightAddict.Tests;

/// <summary>
/// Runs the backend as its own process, as the README starts it, in a temp folder of its own, with
/// one WebSocket client that records every message.
/// </summary>
internal sealed class BackendProcess : IAsyncDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new();
    private readonly List<JsonElement> messages = [];
    private readonly ClientWebSocket client = new();

    private BackendProcess(Process process) => this.process = process;

    public string Output { get { lock (output) return output.ToString(); } }

    /// <summary>
    /// Starts the backend in folder (its temp folder), with SIMCONNECT_STANDIN set to scenario
    /// when one is given, and connects once it has written its port.
    /// </summary>
    public static async Task<BackendProcess> StartAsync(string folder, string? scenario = null)
    {
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "FlightAddict.dll"))
        {
            RedirectStandardOutput = true,
        };
        info.Environment["TMPDIR"] = folder;
        info.Environment.Remove("SIMCONNECT_STANDIN");
        if (scenario != null) info.Environment["SIMCONNECT_STANDIN"] = scenario;
        // A test run started in the background ignores Ctrl+C, and the backend would inherit that.
        signal(2, IntPtr.Zero);
        var backend = new BackendProcess(Process.Start(info)!);
        backend.process.OutputDataReceived += (_, line) => { lock (backend.output) backend.output.AppendLine(line.Data); };
        backend.process.BeginOutputReadLine();
        var portFile = Path.Combine(folder, "flightaddict.port");
        await Until(() => File.Exists(portFile) && File.ReadAllText(portFile).Length > 0, 20);
        await backend.client.ConnectAsync(new Uri($"ws://localhost:{File.ReadAllText(portFile)}"), CancellationToken.None);
        _ = backend.ReceiveAsync();
        return backend;
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[1 << 16];
        while (client.State == WebSocketState.Open)
        {
            var result = await client.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return;
            var message = JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement.Clone();
            lock (messages) messages.Add(message);
        }
    }

    public Task SendAsync(string json) =>
        client.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>
    /// Every message of this type received so far, in order.
    /// </summary>
    public List<JsonElement> All(string type)
    {
        lock (messages) return messages.Where(m => m.GetProperty("type").GetString() == type).ToList();
    }

    /// <summary>
    /// Waits for the count-th message of this type and returns it.
    /// </summary>
    public async Task<JsonElement> WaitAsync(string type, int count = 1, double seconds = 5)
    {
        await Until(() => All(type).Count >= count, seconds);
        return All(type)[count - 1];
    }

    /// <summary>
    /// Waits for the airportFacilityResult of this request and returns it.
    /// </summary>
    public async Task<JsonElement> ResultAsync(string requestId, double seconds = 5)
    {
        bool Answers(JsonElement result) => result.GetProperty("requestId").GetString() == requestId;
        await Until(() => All("airportFacilityResult").Any(Answers), seconds);
        return All("airportFacilityResult").First(Answers);
    }

    public Task WaitOutputAsync(string text, double seconds = 5) => Until(() => Output.Contains(text), seconds);

    /// <summary>
    /// Presses Ctrl+C and returns everything the backend printed.
    /// </summary>
    public async Task<string> StopAsync()
    {
        Assert.Equal(0, kill(process.Id, 2));
        await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        return Output;
    }

    private static async Task Until(Func<bool> done, double seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }

    public ValueTask DisposeAsync()
    {
        client.Dispose();
        if (!process.HasExited) process.Kill();
        process.Dispose();
        return ValueTask.CompletedTask;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    [DllImport("libc")]
    private static extern IntPtr signal(int signal, IntPtr handler);
}
