using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace PriteTro.App;

/// <summary>The sync folder shown as a drive letter of this user, with its own label and icon in Explorer.</summary>
internal static class VirtualDrive
{
    private const uint DDD_RAW_TARGET_PATH = 1, DDD_REMOVE_DEFINITION = 2, DDD_EXACT_MATCH_ON_REMOVE = 4;

    /// <summary>Explorer reads a drive's label and icon from here, per user.</summary>
    private const string Drives = @"Software\Classes\Applications\Explorer.exe\Drives\";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool DefineDosDevice(uint flags, string device, string? target);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDevice(string device, StringBuilder target, int max);

    /// <summary>Maps <paramref name="letter"/>, or another free letter when it is taken, to the folder; returns the letter used.</summary>
    public static char Mount(char letter, string folder, string label, string icon)
    {
        letter = char.ToUpperInvariant(letter);
        var free = Enumerable.Range('D', 'Z' - 'D' + 1).Select(l => (char)l).Reverse()
            .Prepend(letter).FirstOrDefault(l => TargetOf(l) is not { } t || Same(t, folder));
        if (free == default)
            throw new IOException("no free drive letter");

        if (TargetOf(free) is null && !DefineDosDevice(DDD_RAW_TARGET_PATH, $"{free}:", @"\??\" + folder))
            throw new IOException("the drive letter was not defined", Marshal.GetHRForLastWin32Error());

        using (var key = Registry.CurrentUser.CreateSubKey(Drives + free + @"\DefaultIcon"))
            key.SetValue("", icon);
        Relabel(free, label);
        return free;
    }

    /// <summary>What the letter points at now: a folder, a device, or null when it is free.</summary>
    public static string? TargetOf(char letter)
    {
        var target = new StringBuilder(1024);
        if (QueryDosDevice($"{letter}:", target, target.Capacity) == 0)
            return null;
        var t = target.ToString();
        return t.StartsWith(@"\??\") ? t[4..] : t;
    }

    public static void Unmount(char letter, string folder)
    {
        DefineDosDevice(DDD_RAW_TARGET_PATH | DDD_REMOVE_DEFINITION | DDD_EXACT_MATCH_ON_REMOVE, $"{letter}:", @"\??\" + folder);
        Registry.CurrentUser.DeleteSubKeyTree(Drives + letter, throwOnMissingSubKey: false);
    }

    public static void Relabel(char letter, string label)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Drives + letter + @"\DefaultLabel");
        key.SetValue("", label);
    }

    private static bool Same(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);
}
