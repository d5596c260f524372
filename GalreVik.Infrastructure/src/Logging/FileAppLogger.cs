/*
 * Writes log lines to one file per day in the logs folder: time, level, message, the data as JSON
 * and the exception. Logging never throws, since it runs inside catch blocks.
 */
using System.Text.Json;
using GalreVik.Application.Abstractions;

namespace GalreVik.Infrastructure.Logging;

/// <summary>Appends to <c>Logs/app-yyyyMMdd.log</c>; safe from any thread.</summary>
public sealed class FileAppLogger(IAppPaths paths) : IAppLogger
{
    private readonly Lock _lock = new();

    public void Info(string message, object? data = null) => Write("INFO", message, data, null);
    public void Warn(string message, object? data = null, Exception? ex = null) => Write("WARN", message, data, ex);
    public void Error(string message, Exception? ex = null, object? data = null) => Write("ERROR", message, data, ex);

    private void Write(string level, string message, object? data, Exception? ex)
    {
        try
        {
            var now = DateTime.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            if (data != null)
            {
                try { line += " " + JsonSerializer.Serialize(data); } catch (Exception) { line += " " + data; }
            }
            if (ex != null) line += Environment.NewLine + ex;
            lock (_lock)
            {
                Directory.CreateDirectory(paths.LogsDirectory);
                File.AppendAllText(Path.Combine(paths.LogsDirectory, $"app-{now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
        catch (Exception) { /* a log line is never worth a crash */ }
    }
}
