namespace PriteTro.App;

internal static class Program
{
    /// <summary>
    /// One copy runs per user: a second start only tells the first to bring its window forward.
    /// --background (what Autostart writes) starts hidden when a session is saved.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        var home = AppSettings.DefaultHome;
        var loaded = AppSettings.Load(home);
        var settings = loaded.Moved();
        if (settings.Server != loaded.Server)
            settings.Save(home);

        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, "IXVERIO Cloud Sync show", out var first);
        if (!first)
        {
            show.Set();
            return;
        }

        ApplicationConfiguration.Initialize();
        Log.Info($"Программа запущена, процесс {Environment.ProcessId}");
        Application.Run(new TrayApp(home, settings, args.Contains("--background"), show));
    }
}
