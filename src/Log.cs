using System.IO;

namespace EclipseLauncher;

/// <summary>
/// Appends timestamped lines to launcher.log in the working directory. A failed write is ignored.
/// </summary>
public static class Log
{
    private const string FileName = "launcher.log";
    private static readonly object s_lock = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    /// <summary>The whole exception chain follows the message.</summary>
    public static void Error(string message, Exception ex) =>
        Write("ERROR", message + ": " + HttpDiagnostics.Describe(ex));

    private static void Write(string level, string message)
    {
        try
        {
            lock (s_lock)
                File.AppendAllText(FileName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
