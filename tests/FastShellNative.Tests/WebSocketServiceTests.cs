using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using FastShellNative.Services;
using Xunit;

namespace FastShellNative.Tests;

public class WebSocketServiceTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task<WebSocket> AcceptAsync(HttpListener listener)
    {
        var context = await listener.GetContextAsync().WaitAsync(Wait);
        return (await context.AcceptWebSocketAsync(null)).WebSocket;
    }

    private static async Task<JsonObject> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[4096];
        var r = await socket.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(Wait);
        return JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count))!.AsObject();
    }

    [Fact]
    public async Task LinkSendsHelloPassesMessagesAndReconnects()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var states = new BlockingCollection<bool>();
        var messages = new BlockingCollection<string>();
        var ws = new WebSocketService($"ws://127.0.0.1:{port}/ws", "pc-7", TimeSpan.FromMinutes(5));
        ws.ConnectionStateChanged += states.Add;
        ws.MessageReceived += messages.Add;
        ws.SetAuth("u1", "s1", "t1");
        ws.Start();

        var server = await AcceptAsync(listener);
        var hello = await ReceiveAsync(server);
        Assert.Equal("""{"t":"hello","pcId":"pc-7","userId":"u1","sessionId":"s1","token":"t1"}""", hello.ToJsonString());
        Assert.True(states.TryTake(out var up, Wait) && up);
        Assert.True(ws.IsConnected);

        await server.SendAsync(Encoding.UTF8.GetBytes("""{"t":"games:res"}"""), WebSocketMessageType.Text, true, CancellationToken.None);
        Assert.True(messages.TryTake(out var message, Wait));
        Assert.Equal("""{"t":"games:res"}""", message);

        await ws.SendAsync(new JsonObject { ["t"] = "session" });
        Assert.Equal("session", (await ReceiveAsync(server))["t"]!.GetValue<string>());

        await server.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        Assert.True(states.TryTake(out var down, Wait) && !down);
        Assert.Equal("hello", (await ReceiveAsync(await AcceptAsync(listener)))["t"]!.GetValue<string>());
    }

    [Fact]
    public async Task OfflineTooLongFiresOnceWhileNothingListens()
    {
        var fired = 0;
        var ws = new WebSocketService($"ws://127.0.0.1:{FreePort()}/ws", "pc-7", TimeSpan.FromMilliseconds(200));
        ws.OfflineTooLong += () => Interlocked.Increment(ref fired);
        ws.Start();
        await ws.SendAsync(new JsonObject { ["t"] = "session" });
        // Past the first reconnect attempt, which must not count as a new outage.
        await Task.Delay(TimeSpan.FromSeconds(4));
        Assert.Equal(1, fired);
        Assert.False(ws.IsConnected);
    }
}
