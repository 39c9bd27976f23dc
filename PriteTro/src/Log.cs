namespace PriteTro;

/// <summary>The program's journal: log.txt in the data folder, one timestamped line per event.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Info(string text)
    {
        // Logging must never take the program down, so a folder or file that can't be written
        // only loses the line.
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppSettings.DefaultHome);
                File.AppendAllText(Path.Combine(AppSettings.DefaultHome, "log.txt"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
    }
}
