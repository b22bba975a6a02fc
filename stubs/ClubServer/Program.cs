// Stand-in for the club's server, so that the shell can be tried without one: it holds one session
// per PC, answers the shell's messages, serves covers and sends the commands typed on its console.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ClubServer;

public static class Program
{
    private static readonly ConcurrentDictionary<string, JsonObject> Sessions = new();
    private static readonly ConcurrentDictionary<WebSocket, byte> Shells = new();

    public static async Task Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:8080/");
        listener.Start();
        _ = Task.Run(ReadConsole);
        while (true)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private static void ReadConsole()
    {
        string? action;
        while ((action = Console.ReadLine()?.Trim()) != null)
        {
            if (action == "sessionEnded") Sessions.Clear();
            else if (action != "lock") continue;
            foreach (var socket in Shells.Keys) Send(socket, new JsonObject { ["t"] = "command", ["action"] = action });
        }
    }

    private static async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            if (path == "/ws" && context.Request.IsWebSocketRequest)
            {
                await TalkAsync((await context.AcceptWebSocketAsync(null)).WebSocket);
                return;
            }
            var file = Path.Combine(AppContext.BaseDirectory, "covers", Path.GetFileName(path));
            if (File.Exists(file)) await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"HandleAsync: {ex.Message}");
        }
    }

    private static async Task TalkAsync(WebSocket socket)
    {
        Shells[socket] = 0;
        var pcId = "";
        var buffer = new byte[16 * 1024];
        var text = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return;
                text.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var json = Encoding.UTF8.GetString(text.ToArray());
                text.SetLength(0);
                Console.WriteLine($"< {json}");
                var message = JsonNode.Parse(json)!;
                var t = (string?)message["t"];
                var login = (string?)message["login"];
                if (t == "hello") pcId = (string?)message["pcId"] ?? "";
                if (t == "login" && !string.IsNullOrEmpty(login))
                    Sessions[pcId] = new JsonObject { ["userId"] = login, ["sessionId"] = Guid.NewGuid().ToString("N"), ["token"] = Guid.NewGuid().ToString("N") };
                var session = Sessions.GetValueOrDefault(pcId)?.DeepClone();
                var reply = t switch
                {
                    "hello" when session != null && (string?)session["sessionId"] == (string?)message["sessionId"] =>
                        new JsonObject { ["t"] = "command", ["action"] = "resumeSession", ["session"] = session },
                    "session" => new JsonObject { ["t"] = "session:res", ["ok"] = true, ["session"] = session },
                    "login" when string.IsNullOrEmpty(login) => new JsonObject { ["t"] = "login:res", ["ok"] = false, ["error"] = "empty_login" },
                    "login" => new JsonObject { ["t"] = "login:res", ["ok"] = true, ["session"] = session },
                    "games" => new JsonObject { ["t"] = "games:res", ["games"] = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "games.json"))) },
                    _ => null,
                };
                if (reply != null) Send(socket, reply);
            }
        }
        finally
        {
            Shells.TryRemove(socket, out _);
        }
    }

    private static void Send(WebSocket socket, JsonObject message)
    {
        var json = message.ToJsonString();
        Console.WriteLine($"> {json}");
        try
        {
            lock (socket) socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Send: {ex.Message}");
        }
    }
}
