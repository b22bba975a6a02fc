using System;
using System.IO;

namespace FastShellNative.Services;

public static class Logger
{
    private static readonly object Gate = new();

    public static void Log(string message)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FastShellNative");
            Directory.CreateDirectory(dir);
            lock (Gate) File.AppendAllText(Path.Combine(dir, "fastshell.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch { }
    }
}
