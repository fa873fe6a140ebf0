/*
 * Appends each info or error event as one JSON line to a per-UTC-day file, after dropping
 * sensitive properties, and swallows any failure so logging problems do not reach callers.
 */
using System.Text.Json;
using LandeNo.Pdf.Application.Abstractions;

namespace LandeNo.Infrastructure.Logging;

public sealed class RedactingFileLogger : IAppLogger
{
    private static readonly HashSet<string> Forbidden = new(StringComparer.OrdinalIgnoreCase) { "path", "fileName", "password", "license", "email", "phone", "payment", "content" };
    private string _logDirectory;
    public RedactingFileLogger(string logDirectory) => _logDirectory = logDirectory;
    public void Info(string eventName, string correlationId, IReadOnlyDictionary<string, object> safeProperties) => Write("info", eventName, correlationId, null, safeProperties);
    public void Error(string eventName, string correlationId, AppErrorCode code, IReadOnlyDictionary<string, object> safeProperties) => Write("error", eventName, correlationId, code, safeProperties);

    private void Write(string level, string eventName, string correlationId, AppErrorCode? code, IReadOnlyDictionary<string, object> properties)
    {
        try
        {
            Directory.CreateDirectory(_logDirectory);
            // Terms match as case-insensitive substrings, so keys like "filePath" or "UserEmail"
            // are dropped while "count" stays.
            var filtered = properties.Where(x => !Forbidden.Any(term => x.Key.Contains(term, StringComparison.OrdinalIgnoreCase))).ToDictionary(x => x.Key, x => x.Value);
            // For Info entries, code is null and is written as JSON null.
            var line = JsonSerializer.Serialize(new { timestamp = DateTimeOffset.UtcNow, level, @event = eventName, correlationId, code, properties = filtered });
            // The date in the file name rolls over at UTC midnight, so each day gets a new file.
            File.AppendAllText(Path.Combine(_logDirectory, $"app-{DateTime.UtcNow:yyyyMMdd}.jsonl"), line + Environment.NewLine);
        }
        catch
        {
        }
    }
}
