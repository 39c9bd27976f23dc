using Microsoft.Win32;

namespace PriteTro.App;

/// <summary>Запуск программы вместе с Windows — ключ в Run для текущего пользователя (без прав администратора).</summary>
internal static class Autostart
{
    /// <summary>
    /// The HKCU Run key starts the program at sign-in for this user only, so writing it needs no
    /// administrator rights.
    /// </summary>
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "IXVERIO Cloud Sync";

    /// <summary>
    /// The path is quoted so that a folder with spaces still gives one argument; --background is
    /// passed on every start from here.
    /// </summary>
    private static string Command => "\"" + Environment.ProcessPath + "\" --background";

    public static bool On
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            return key?.GetValue(Name) is not null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key);
            if (value)
                key.SetValue(Name, Command);
            else
                key.DeleteValue(Name, false);
        }
    }

    /// <summary>Если функция включена, каждый запуск держит путь актуальным: после переноса exe или новой сборки.</summary>
    public static void KeepPathCurrent()
    {
        // Writing the value again replaces the stored command with the current process path, so a
        // moved exe still starts.
        if (On)
            On = true;
    }
}
