using System;
using System.IO;
using System.Text.Json.Nodes;

namespace FastShellNative.Services;

public class ConfigService
{
    private readonly string _path;

    public ConfigService(string? path = null)
    {
        _path = path ?? Path.Combine(AppContext.BaseDirectory, "config.json");
    }

    // The file's JSON object; a missing or broken file reads as an empty one.
    public JsonObject Read()
    {
        try { return JsonNode.Parse(File.ReadAllText(_path))?.AsObject() ?? new JsonObject(); }
        catch (Exception ex)
        {
            Logger.Log($"ConfigService.Read: {ex.Message}");
            return new JsonObject();
        }
    }

    public string HttpBaseUrl => Read()["serverUrl"]?.GetValue<string>() ?? "";

    public string WebSocketUrl
    {
        get
        {
            var url = HttpBaseUrl;
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) url = "wss://" + url[8..];
            else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) url = "ws://" + url[7..];
            return url.TrimEnd('/') + "/ws";
        }
    }

    public TimeSpan OfflineLimit => TimeSpan.FromSeconds(Read()["offlineLockSeconds"]?.GetValue<double>() ?? 120);
}
