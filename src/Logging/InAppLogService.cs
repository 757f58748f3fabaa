using System.Text;

namespace GalnoNor.Optimizer.Logging;

/// <summary>
/// A small local activity log of in-app actions and handled errors, one line per entry, kept under
/// the app's local data folder. Logging never throws into the caller.
/// </summary>
public static class InAppLogService
{
    private const long MaxLogBytes = 1024 * 1024;
    private static readonly object LogLock = new();
    private static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer", "Logs");
    private static readonly string LogPath = Path.Combine(LogFolder, "in-app.log");

    public static void LogAction(string area, string message) => Write("ACTION", area, message, null);

    public static void LogError(string area, string message, Exception? exception = null) => Write("ERROR", area, message, exception);

    private static void Write(string level, string area, string message, Exception? exception)
    {
        var line = new StringBuilder()
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(level).Append("] ")
            .Append(area).Append(": ").Append(message);
        if (exception is not null)
        {
            line.Append(" | ").Append(exception.GetType().Name).Append(": ").Append(exception.Message);
        }

        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(LogFolder);
                // One earlier generation is kept so the log never grows without bound.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxLogBytes)
                {
                    File.Move(LogPath, LogPath + ".1", overwrite: true);
                }

                File.AppendAllText(LogPath, line.AppendLine().ToString());
            }
        }
        catch
        {
            System.Diagnostics.Debug.WriteLine(line.ToString());
        }
    }
}
