using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FastShellNative.Services;
using Xunit;

namespace FastShellNative.Tests;

public class LaunchServiceTests
{
    private static Process WaitForPid(string path)
    {
        for (var i = 0; i < 100; i++)
        {
            if (File.Exists(path) && int.TryParse(File.ReadAllText(path), out var pid)) return Process.GetProcessById(pid);
            Thread.Sleep(50);
        }
        throw new TimeoutException(path);
    }

    [Fact]
    public void LaunchedProgramsRunUntilKillAllLaunched()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var script = Path.Combine(dir, "game.sh");
        File.WriteAllText(script, "#!/bin/sh\necho $$ > game.pid\nexec sleep 30\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var launch = new LaunchService();

        // No cwd: the game starts in its own folder, where it writes game.pid.
        Assert.Equal((true, null), launch.LaunchGame(script, null, null));
        Assert.Equal((true, null), launch.LaunchApp("exe", "/bin/sh",
            new[] { "-c", $"echo $$ > '{dir}/app.pid'; exec sleep 30" }));
        var game = WaitForPid(Path.Combine(dir, "game.pid"));
        var app = WaitForPid(Path.Combine(dir, "app.pid"));
        Assert.False(game.HasExited);
        Assert.False(app.HasExited);

        launch.KillAllLaunched();
        Assert.True(game.WaitForExit(5000));
        Assert.True(app.WaitForExit(5000));
    }

    [Fact]
    public void RefusesWhatItCannotStart()
    {
        var launch = new LaunchService();
        var notExecutable = Path.GetTempFileName();
        Assert.Equal((false, "not_found"), launch.LaunchGame("", null, null));
        Assert.Equal((false, "not_found"), launch.LaunchGame("/no/such/game", null, null));
        Assert.Equal((false, "unknown_type"), launch.LaunchApp("bat", notExecutable, null));
        var (ok, error) = launch.LaunchGame(notExecutable, null, null);
        Assert.False(ok);
        Assert.NotEqual("not_found", error);
        Assert.NotNull(error);
    }
}
