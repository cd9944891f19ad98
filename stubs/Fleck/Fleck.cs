// Stand-in for the Fleck WebSocket server library, which the NuGet registry here does not serve.
// It holds only the members that WsServer calls and does the real WebSocket work by handing on to
// .NET's own HttpListener and System.Net.WebSockets.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck;

public interface IWebSocketConnection
{
    Action OnOpen { get; set; }
    Action OnClose { get; set; }
    Action<string> OnMessage { get; set; }
    Task Send(string message);
}

public sealed class WebSocketServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly ConcurrentDictionary<WebSocketConnection, byte> connections = new();

    /// <summary>
    /// location is ws://host:port; the server answers at that host and port.
    /// </summary>
    public WebSocketServer(string location)
    {
        var uri = new Uri(location);
        listener.Prefixes.Add($"http://{uri.Host}:{uri.Port}/");
    }

    /// <summary>
    /// config is called once for each client that connects, to set its handlers, before OnOpen.
    /// </summary>
    public void Start(Action<IWebSocketConnection> config)
    {
        listener.Start();
        _ = AcceptAsync(config);
    }

    private async Task AcceptAsync(Action<IWebSocketConnection> config)
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; } // the listener was closed
            _ = ServeAsync(context, config);
        }
    }

    private async Task ServeAsync(HttpListenerContext context, Action<IWebSocketConnection> config)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            context.Response.Close();
            return;
        }
        WebSocket socket;
        try { socket = (await context.AcceptWebSocketAsync(null)).WebSocket; }
        catch (Exception) { return; }
        var connection = new WebSocketConnection(socket);
        config(connection);
        connections[connection] = 0;
        connection.OnOpen();
        await connection.ReceiveAsync();
        connections.TryRemove(connection, out _);
        connection.OnClose();
    }

    /// <summary>
    /// Stops listening and closes every client, waiting a moment for the close frames to go out.
    /// </summary>
    public void Dispose()
    {
        var closing = connections.Keys.Select(connection => connection.CloseAsync()).ToArray();
        Task.WaitAll(closing, TimeSpan.FromSeconds(2));
        listener.Close();
    }
}

internal sealed class WebSocketConnection(WebSocket socket) : IWebSocketConnection
{
    private readonly object sendGate = new();
    private Task sending = Task.CompletedTask;

    public Action OnOpen { get; set; } = () => { };
    public Action OnClose { get; set; } = () => { };
    public Action<string> OnMessage { get; set; } = _ => { };

    /// <summary>
    /// Each send waits for the one before it, so sends on one connection never overlap and keep
    /// their order.
    /// </summary>
    public Task Send(string message) => Enqueue(() =>
        socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None));

    internal Task CloseAsync() => Enqueue(() =>
        socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "server stopping", CancellationToken.None));

    private Task Enqueue(Func<Task> next)
    {
        lock (sendGate)
        {
            // A failed send (the client has gone) does not stop the ones after it from being tried.
            sending = sending.ContinueWith(_ => next()).Unwrap();
            return sending;
        }
    }

    internal async Task ReceiveAsync()
    {
        var buffer = new byte[4096];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (socket.State == WebSocketState.CloseReceived)
                        await Enqueue(() => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None));
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                if (result.MessageType == WebSocketMessageType.Text)
                    OnMessage(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
            }
        }
        catch (Exception)
        {
            // The client went away without a close handshake.
        }
    }
}
