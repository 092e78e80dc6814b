/*
 * Stamps a message with local time, appends it to the given file, and echoes the same line to an
 * optional sink.
 */
using System;

namespace WeldaTec.App.Server;

internal static class ServerLog
{
    public static void Write(Action<string>? sink, string file, string message)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
        ServerPaths.AppendLine(file, line);
        sink?.Invoke(line);
    }
}
