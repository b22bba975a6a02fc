using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace FastShellNative.Services;

public class WebSocketService
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);
    private readonly string _url;
    private readonly string _pcId;
    private readonly TimeSpan _offlineLimit;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _socket;
    private string? _userId, _sessionId, _token;
    // Bumped on every drop and connect, so a pending offline timer sees that its outage has ended.
    private int _outage;

    public event Action<string>? MessageReceived;
    public event Action<bool>? ConnectionStateChanged;
    public event Action? OfflineTooLong;

    public bool IsConnected => _socket is not null;

    public WebSocketService(string url, string pcId, TimeSpan offlineLimit)
    {
        _url = url;
        _pcId = pcId;
        _offlineLimit = offlineLimit;
    }

    public void SetAuth(string? userId, string? sessionId, string? token)
    {
        (_userId, _sessionId, _token) = (userId, sessionId, token);
    }

    public void Start() => Task.Run(RunAsync);

    private async Task RunAsync()
    {
        WatchOutage();
        while (true)
        {
            using (var socket = new ClientWebSocket())
            {
                try
                {
                    await socket.ConnectAsync(new Uri(_url), CancellationToken.None);
                    await SendOnAsync(socket, new JsonObject
                    {
                        ["t"] = "hello", ["pcId"] = _pcId, ["userId"] = _userId, ["sessionId"] = _sessionId, ["token"] = _token,
                    });
                    _socket = socket;
                    Interlocked.Increment(ref _outage);
                    ConnectionStateChanged?.Invoke(true);
                    await ReceiveAsync(socket);
                }
                catch (Exception ex) { Logger.Log($"WebSocketService: {ex.Message}"); }
                if (_socket is not null)
                {
                    _socket = null;
                    WatchOutage();
                    ConnectionStateChanged?.Invoke(false);
                }
            }
            await Task.Delay(ReconnectDelay);
        }
    }

    private void WatchOutage()
    {
        var outage = Interlocked.Increment(ref _outage);
        Task.Delay(_offlineLimit).ContinueWith(_ =>
        {
            if (outage == Volatile.Read(ref _outage)) OfflineTooLong?.Invoke();
        });
    }

    private async Task ReceiveAsync(ClientWebSocket socket)
    {
        var buffer = new byte[8192];
        using var text = new MemoryStream();
        while (true)
        {
            var r = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return;
            text.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var json = Encoding.UTF8.GetString(text.ToArray());
            text.SetLength(0);
            try { MessageReceived?.Invoke(json); }
            catch (Exception ex) { Logger.Log($"WebSocketService.MessageReceived: {ex.Message}"); }
        }
    }

    public async Task SendAsync(JsonObject message)
    {
        var socket = _socket;
        if (socket is null)
        {
            Logger.Log($"WebSocketService.SendAsync: offline, dropped {message["t"]}");
            return;
        }
        await SendOnAsync(socket, message);
    }

    private async Task SendOnAsync(ClientWebSocket socket, JsonObject message)
    {
        await _sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true,
                CancellationToken.None);
        }
        finally { _sendLock.Release(); }
    }
}
