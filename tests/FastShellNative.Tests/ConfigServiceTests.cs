using System.IO;
using FastShellNative.Services;
using Xunit;

namespace FastShellNative.Tests;

public class ConfigServiceTests
{
    [Fact]
    public void WebSocketUrlFollowsServerUrlAndMissingFileReadsEmpty()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, """{"serverUrl": "http://club:8080/"}""");
        Assert.Equal("ws://club:8080/ws", new ConfigService(path).WebSocketUrl);
        File.WriteAllText(path, """{"serverUrl": "https://club.example"}""");
        Assert.Equal("wss://club.example/ws", new ConfigService(path).WebSocketUrl);
        File.Delete(path);
        Assert.Empty(new ConfigService(path).Read());
    }
}
