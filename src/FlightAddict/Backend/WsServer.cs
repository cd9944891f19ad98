using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fleck;
using FlightAddict.Backend.Models;

namespace FlightAddict.Backend;

/// <summary>
/// Serves local WebSocket clients; every message to them is one JSON object with a "type".
/// </summary>
public sealed class WsServer : IDisposable
{
    // FlightData is a struct of fields, so fields are included; every name goes out camelCase.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        IncludeFields = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly int port;
    private readonly ConcurrentDictionary<IWebSocketConnection, byte> clients = new();
    private WebSocketServer? server;

    public WsServer(int port)
    {
        this.port = port;
    }

    public Func<bool>? GetSimConnectedSnapshot { get; set; }
    public Func<string?>? GetSimSessionIdSnapshot { get; set; }
    public Func<object?>? GetTelemetrySnapshot { get; set; }

    public event Action<string>? OnClientMessage;

    /// <summary>
    /// Listens at ws://localhost:port and returns the port bound.
    /// </summary>
    public int Start()
    {
        server = new WebSocketServer($"ws://localhost:{port}");
        server.Start(socket =>
        {
            socket.OnOpen = () =>
            {
                // The snapshot is queued before the client joins the broadcasts, so it comes first.
                var connected = GetSimConnectedSnapshot?.Invoke() == true;
                socket.Send(Message(connected ? "simConnected" : "simDisconnected", new
                {
                    crashSessionId = GetSimSessionIdSnapshot?.Invoke(),
                    telemetry = GetTelemetrySnapshot?.Invoke(),
                }));
                clients[socket] = 0;
            };
            socket.OnClose = () => clients.TryRemove(socket, out _);
            socket.OnMessage = message => OnClientMessage?.Invoke(message);
        });
        return port;
    }

    public void Broadcast(FlightData data, object? telemetry) =>
        BroadcastObject("flightData", new { data, telemetry });

    public void BroadcastStatus(string status) => BroadcastObject(status, new { });

    public void BroadcastWithValue(string type, uint value) => BroadcastObject(type, new { value });

    /// <summary>
    /// Sends the payload's properties at top level, beside "type".
    /// </summary>
    public void BroadcastObject(string type, object payload)
    {
        var message = Message(type, payload);
        foreach (var client in clients.Keys)
            client.Send(message);
    }

    private static string Message(string type, object payload)
    {
        var message = JsonSerializer.SerializeToNode(payload, JsonOptions)!.AsObject();
        message.Insert(0, "type", type);
        return message.ToJsonString();
    }

    public void Dispose()
    {
        server?.Dispose();
        clients.Clear();
    }
}
