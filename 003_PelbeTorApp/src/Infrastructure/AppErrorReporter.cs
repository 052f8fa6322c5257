using System.IO;
using System.Text;
using System.Text.Json;

namespace PelbeTor.App.Infrastructure;

/// <summary>Fallback error reporting that works before the settings graph is fully available.</summary>
public static class AppErrorReporter
{
    public static event Action<AppErrorNotice>? ErrorReported;
    public static string LogDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ResinDrareDex", "Logs");

    /// <summary>Persists a bounded diagnostic even when the application is already terminating. Returns null if the disk itself is unavailable.</summary>
    public static string? Write(Exception error, string context, bool fatal = false)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            // The millisecond timestamp orders files by time and the GUID keeps two reports in the
            // same millisecond from colliding.
            var fileName = $"error-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json";
            var path = Path.Combine(LogDirectory, fileName);
            var payload = new
            {
                schema = "resinatonce.error.v1",
                appVersion = "0.51.71",
                timestamp = DateTimeOffset.UtcNow,
                processId = Environment.ProcessId,
                runtime = Environment.Version.ToString(),
                os = Environment.OSVersion.ToString(),
                context,
                fatal,
                exception = error.ToString()
            };
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
            // CreateNew never overwrites an existing report; a name clash throws and the report is
            // dropped rather than merged.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            stream.Write(Encoding.UTF8.GetBytes(json));
            // Forces the bytes to disk so the report survives an immediate process exit after a
            // fatal error.
            stream.Flush(flushToDisk: true);
            return path;
        }
        catch
        {
            // The visible exception remains the primary failure; the secondary diagnostic must not throw.
            return null;
        }
    }

    public static void Report(Exception error, string context)
    {
        // The log is written before any handler runs, so the notice can always carry the path, or
        // null when writing failed.
        var notice = new AppErrorNotice(context, error.Message, Write(error, context));
        var handlers = ErrorReported;
        if (handlers is null) return;
        // Each subscriber is called separately so one throwing handler cannot stop the rest from
        // being notified.
        foreach (var handler in handlers.GetInvocationList())
        {
            try { ((Action<AppErrorNotice>)handler)(notice); }
            catch (Exception handlerFailure) { Write(handlerFailure, "Error notification"); }
        }
    }
}
