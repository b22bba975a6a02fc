using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using FastShellNative.Services;

namespace FastShellNative;

public class Bridge
{
    private readonly WebView2 _webView;
    private readonly ConfigService _config;
    private readonly WebSocketService _ws;
    private readonly LaunchService _launch;
    private readonly WindowService _window;
    private readonly string _pcId;
    private bool _hasActiveSession;
    // Identity of the player whose session we last handled — used to kick stale launched programs when
    // another player signs in.
    private string? _lastIdentityKey;

    public Bridge(WebView2 webView, ConfigService config, WebSocketService ws, LaunchService launch,
                  WindowService window, string pcId)
    {
        _webView = webView;
        _config = config;
        _ws = ws;
        _launch = launch;
        _window = window;
        _pcId = pcId;

        _ws.MessageReceived += OnWsMessage;
        _ws.ConnectionStateChanged += OnConnectionStateChanged;
        _ws.OfflineTooLong += OnServerLostTooLong;
        // When the keyboard layout changes externally, push the new code to the UI so its indicator updates.
        _window.KeyboardLayoutChangedExternally += code => PostEvent("ws-message",
            new JsonObject { ["t"] = "_kbLayout", ["code"] = code });
    }

    private void OnConnectionStateChanged(bool connected)
    {
        PostEvent("ws-message", new JsonObject { ["t"] = "_status", ["connected"] = connected });
    }

    private void OnServerLostTooLong()
    {
        // From here on launching is treated as if there were no session.
        _hasActiveSession = false;
        PostEvent("ws-message", new JsonObject
        {
            ["t"] = "_status",
            ["connected"] = false,
            ["offlineLock"] = true,
        });
    }

    public async Task AttachAsync()
    {
        // Путь к данным WebView2 задаём сами — в LocalAppData, где у приложения есть права на запись.
        var userData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FastShellNative", "WebView2");
        var env = await CoreWebView2Environment.CreateAsync(null, userData);
        await _webView.EnsureCoreWebView2Async(env);

        var s = _webView.CoreWebView2!.Settings;
        s.AreDevToolsEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;

        // Block any top-level or frame navigation outside the allowed URLs, and every new window.
        _webView.CoreWebView2.NavigationStarting += (_, e) =>
        {
            if (IsAllowedUri(e.Uri)) return;
            e.Cancel = true;
            Logger.Log($"Навигация заблокирована: {e.Uri}");
        };
        _webView.CoreWebView2.FrameNavigationStarting += (_, e) =>
        {
            if (IsAllowedUri(e.Uri)) return;
            e.Cancel = true;
            Logger.Log($"Навигация во фрейме заблокирована: {e.Uri}");
        };
        _webView.CoreWebView2.NewWindowRequested += (_, e) =>
        {
            // Marking the request handled without supplying a window means no window is opened.
            e.Handled = true;
            Logger.Log($"Открытие нового окна заблокировано: {e.Uri}");
        };

        var shimJs = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "BridgeShim.js"));
        // The shim is injected into every new document before page scripts run, so the bridge API
        // exists by the time the page calls it. It is registered before messages are accepted.
        await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(shimJs);

        _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
    }

    private void OnWsMessage(string json)
    {
        // This is isolated so that a field of an unexpected type here still lets the message reach
        // the page below.
        try { TrackSessionFromServerMessage(json); }
        catch (Exception ex) { Logger.Log($"TrackSessionFromServerMessage: {ex.Message}"); }

        var node = JsonNode.Parse(json);
        PostEvent("ws-message", node);
    }

    // `_hasActiveSession` decides whether launching a player-facing program is allowed (`launchGame`/`launchApp`),
    // so the flag follows the server's WS messages.
    private void TrackSessionFromServerMessage(string json)
    {
        var msg = JsonNode.Parse(json)?.AsObject();
        if (msg is null) return;
        var type = msg["t"]?.GetValue<string>();
        if (type == "command")
        {
            var cmd = msg["action"]?.GetValue<string>();
            if (cmd == "resumeSession")
            {
                var session = msg["session"];
                // A JSON null "session" counts as no session. Only an object carries identity to
                // compare.
                _hasActiveSession = session is not null;
                if (session is JsonObject sessionObj) HandleSessionIdentity(sessionObj);
            }
            // sessionEnded also closes the player's running programs.
            else if (cmd == "sessionEnded" || cmd == "lock") _hasActiveSession = false;
            // "lock" only clears the flag. "sessionEnded" also kills launched programs and forgets
            // the identity, so the next player is not compared with the one who left.
            if (cmd == "sessionEnded")
            {
                Logger.Log("sessionEnded: закрываю запущенные игроком программы");
                _launch.KillAllLaunched();
                _lastIdentityKey = null;
            }
        }
        else if (type == "login:res" || type == "session:res")
        {
            // A failed login or session reply leaves the flag as it was.
            if (msg["ok"]?.GetValue<bool>() == true)
            {
                var session = msg["session"];
                _hasActiveSession = session is not null;
                if (session is JsonObject sessionObj) HandleSessionIdentity(sessionObj);
            }
        }
    }

    // Identity = userId, or (for a guest) sessionId. If the player changed since the last session we knew
    // about, close what the previous one launched.
    private void HandleSessionIdentity(JsonObject session)
    {
        var userId = session["userId"]?.GetValue<string>();
        var sessionId = session["sessionId"]?.GetValue<string>();
        // The prefixes keep a user id and a guest session id from matching each other. For
        // example, userId "42" gives "u:42". With neither id present the key is "g:", which equals
        // any other such session.
        var key = userId is not null ? "u:" + userId : "g:" + sessionId;
        // The first session after startup, or after sessionEnded, is only recorded and kills
        // nothing.
        if (_lastIdentityKey is not null && _lastIdentityKey != key)
        {
            Logger.Log($"HandleSessionIdentity: игрок сменился ({_lastIdentityKey} -> {key}) — закрываю запущенные программы");
            _launch.KillAllLaunched();
        }
        _lastIdentityKey = key;
    }

    // Allowed top-level/frame URLs: the local app host and about: pseudo-URLs.
    private static bool IsAllowedUri(string uri)
    {
        if (string.IsNullOrEmpty(uri)) return false;
        if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return true;
        // The host must equal fastshell.local exactly, ignoring case; subdomains do not match.
        return Uri.TryCreate(uri, UriKind.Absolute, out var u)
               && u.Host.Equals("fastshell.local", StringComparison.OrdinalIgnoreCase);
    }

    private void PostEvent(string eventName, JsonNode? payload)
    {
        var msg = new JsonObject { ["event"] = eventName, ["payload"] = payload };
        // WS events arrive off the UI thread, while CoreWebView2 must be used on the dispatcher
        // thread. Posting errors, and a control with no core yet, are swallowed.
        _webView.Dispatcher.BeginInvoke(() =>
        {
            try { _webView.CoreWebView2?.PostWebMessageAsJson(msg.ToJsonString()); }
            catch { }
        });
    }

    /// <summary>
    /// This is an async void event handler, so every Dispatch exception is caught below and none
    /// escapes.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject? request;
        try
        {
            request = JsonNode.Parse(e.WebMessageAsJson)?.AsObject();
        }
        catch (Exception ex)
        {
            Logger.Log($"OnWebMessageReceived: failed to parse WebMessageAsJson='{e.WebMessageAsJson}': {ex.Message}");
            return;
        }
        if (request is null) return;

        // A request whose id is missing or JSON null is fire-and-forget. Dispatch still runs, but
        // no reply is sent.
        var hasId = request.TryGetPropertyValue("id", out var idNode) && idNode is not null;
        var method = request["method"]?.GetValue<string>() ?? "";
        var args = request["args"]?.AsArray() ?? new JsonArray();

        object? result = null;
        string? error = null;
        try { result = await Dispatch(method, args); }
        catch (Exception ex) { error = ex.Message; }

        if (!hasId) return; // fire-and-forget message

        // A JsonNode can have only one parent, so the request's id is cloned into the reply.
        var reply = new JsonObject { ["id"] = idNode!.DeepClone() };
        if (error is not null) reply["error"] = error;
        else reply["result"] = result is null ? null : JsonSerializer.SerializeToNode(result);

        _webView.Dispatcher.BeginInvoke(() =>
        {
            try { _webView.CoreWebView2?.PostWebMessageAsJson(reply.ToJsonString()); }
            catch { }
        });
    }

    private async Task<object?> Dispatch(string method, JsonArray args)
    {
        // __jsError is logged on its own line below, not doubled here.
        if (method != "__jsError")
            Logger.Log($"Dispatch: {method}({(method == "setWsAuth" ? "[redacted]" : args.ToJsonString())})");
        switch (method)
        {
            case "__jsError":
                Logger.Log($"JS error: {string.Join(" | ", args.Select(a => a?.ToString() ?? ""))}");
                return null;
            case "getHostname":
                return Environment.MachineName;
            case "getConfig":
                return _config.Read();
            case "httpGet":
            case "httpPost":
                return null;
            case "wsSend":
                // A non-object first argument makes AsObject throw, and the page gets that message
                // as "error".
                if (args.Count > 0 && args[0] is not null) await _ws.SendAsync(args[0]!.AsObject());
                return null;
            case "wsStatus":
                return _ws.IsConnected;
            case "fetchCover":
                return await FetchCoverAsync(args.Count > 0 ? args[0]?.GetValue<string>() : null);
            case "getServerUrl":
                return _config.HttpBaseUrl;
            case "setAutoUpdate":
                // Accepted for compatibility, no-op.
                return null;
            case "launchGame":
                // Launching needs a session. The flag is cleared by sessionEnded, lock and a long
                // server loss.
                if (!_hasActiveSession) return new { ok = false, error = "no_active_session" };
                var gp = args.Count > 0 ? args[0]?.AsObject() : null;
                var game = _launch.LaunchGame(
                    gp?["launchPath"]?.GetValue<string>() ?? "",
                    gp?["args"]?.GetValue<string>(),
                    gp?["cwd"]?.GetValue<string>());
                return new { ok = game.Item1, error = game.Item2 };
            case "launchApp":
                if (!_hasActiveSession) return new { ok = false, error = "no_active_session" };
                var ap = args.Count > 0 ? args[0]?.AsObject() : null;
                var app = _launch.LaunchApp(
                    ap?["type"]?.GetValue<string>() ?? "",
                    ap?["target"]?.GetValue<string>() ?? "",
                    (ap?["args"] as JsonArray)?.Select(a => a?.GetValue<string>() ?? "").ToArray());
                return new { ok = app.Item1, error = app.Item2 };
            case "sessionStarted":
                _window.Unlock();
                return null;
            case "sessionEnded":
                _window.Lock();
                return null;
            case "setWsAuth":
                {
                    var auth = args.Count > 0 ? args[0]?.AsObject() : null;
                    _ws.SetAuth(auth?["userId"]?.GetValue<string>(),
                                auth?["sessionId"]?.GetValue<string>(),
                                auth?["token"]?.GetValue<string>());
                    return null;
                }
            // Accepted and ignored for compatibility.
            case "timerUpdate":
            case "restoreWindow":
            case "minimizeWindow":
                return null;
            case "getKeyboardLayout":
                return KeyboardLayoutService.CurrentCode();
            case "cycleKeyboardLayout":
                return KeyboardLayoutService.CycleNext();
            case "powerAction":
                // арг: "reboot" | "shutdown". Доступно только без активной сессии — иначе ПК выключится/
                // перезагрузится посреди сессии. При любой неудаче возвращаем {ok:false}.
                if (_hasActiveSession) return new { ok = false, error = "session_active" };
                var action = args.Count > 0 ? args[0]?.GetValue<string>() : null;
                var reboot = action == "reboot";
                // The action is validated before "reboot" is used, so anything other than the two
                // words never reaches shutdown.
                if (action is not ("reboot" or "shutdown")) return new { ok = false, error = "unknown_action" };
                try
                {
                    // `/r` (reboot) vs `/s` (shutdown) — оба мгновенно (`/t 0`).
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown", reboot ? "/r /t 0" : "/s /t 0")
                    {
                        UseShellExecute = false,
                    });
                    return new { ok = true };
                }
                catch (Exception ex)
                {
                    Logger.Log($"powerAction({action}): {ex.Message}");
                    return new { ok = false, error = ex.Message };
                }
        }
        return null;
    }

    // Cover art, fetched on the native side and returned to the page as a data: URL.
    private static readonly HttpClient Http = new HttpClient();

    private async Task<string?> FetchCoverAsync(string? coverPath)
    {
        if (string.IsNullOrEmpty(coverPath)) return null;
        var url = coverPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || coverPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? coverPath
            : _config.HttpBaseUrl.TrimEnd('/') + coverPath;
        try
        {
            var bytes = await Http.GetByteArrayAsync(url);
            // The MIME type is always labelled image/jpeg, whatever bytes the server sent.
            return "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
        }
        catch (Exception ex)
        {
            Logger.Log($"FetchCoverAsync: failed for '{url}': {ex.Message}");
            return null;
        }
    }
}
