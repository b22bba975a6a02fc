using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace FastShellNative.Services;

public class LaunchService
{
    private readonly List<Process> _launched = new();

    public (bool, string?) LaunchGame(string launchPath, string? args, string? cwd)
    {
        return Start(new ProcessStartInfo(launchPath, args ?? "")
        {
            WorkingDirectory = string.IsNullOrEmpty(cwd) ? Path.GetDirectoryName(launchPath) : cwd,
        });
    }

    public (bool, string?) LaunchApp(string type, string target, string[]? args)
    {
        if (type == "url") return Start(new ProcessStartInfo(target) { UseShellExecute = true }, keep: false);
        if (type != "exe") return (false, "unknown_type");
        return Start(new ProcessStartInfo(target, args ?? Array.Empty<string>()));
    }

    // A url goes to the system's handler: it names no file and its process is not the player's program.
    private (bool, string?) Start(ProcessStartInfo info, bool keep = true)
    {
        if (keep && !File.Exists(info.FileName)) return (false, "not_found");
        try
        {
            var process = Process.Start(info);
            if (keep && process is not null) lock (_launched) _launched.Add(process);
            return (true, null);
        }
        catch (Exception ex)
        {
            Logger.Log($"LaunchService.Start({info.FileName}): {ex.Message}");
            return (false, ex.Message);
        }
    }

    public void KillAllLaunched()
    {
        lock (_launched)
        {
            foreach (var process in _launched)
            {
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                catch (Exception ex) { Logger.Log($"KillAllLaunched: {ex.Message}"); }
            }
            _launched.Clear();
        }
    }
}
