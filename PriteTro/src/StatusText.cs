using System.Globalization;

namespace PriteTro;

/// <summary>What the window, the tray tip and the drive label say, in the words a person reads.</summary>
public static class StatusText
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    private static readonly string[] Units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];

    /// <summary>The colour of the badge: all well, busy, worth a look, needs the person.</summary>
    public enum Mood
    {
        Good,
        Working,
        Warning,
        Attention,
    }

    /// <summary>Bytes in decimal units, one decimal below ten: "900 Б", "700 МБ", "1,5 ГБ".</summary>
    public static string Size(long bytes)
    {
        double value = bytes;
        var unit = 0;

        // Rounded first, so 999,6 КБ reads "1 МБ".
        while (Math.Abs(Math.Round(value)) >= 1000 && unit < Units.Length - 1)
        {
            value /= 1000;
            unit++;
        }

        return (unit > 0 && Math.Abs(value) < 10 ? Math.Round(value, 1) : Math.Round(value)).ToString("0.#", Russian) + " " + Units[unit];
    }

    public static Mood MoodOf(PassResult r) => r.State switch
    {
        PassState.Done => r.Failed > 0 ? Mood.Warning : r.Waiting > 0 || r.Checking > 0 ? Mood.Working : Mood.Good,
        PassState.Stopped or PassState.Offline or PassState.AllowanceUsed or PassState.CapReached
            or PassState.StorageRefused => Mood.Warning,
        _ => Mood.Attention,
    };

    /// <summary>One sentence for a finished pass. <paramref name="drive"/> is the computer's disk the folder is on.</summary>
    public static string Of(PassResult r, string? drive, long? used, long? limit)
    {
        var when = r.Next?.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture) ?? "";

        return r.State switch
        {
            PassState.Done when r.Failed > 0 => $"Синхронизировано, но не удалось файлов: {r.Failed}. Попробую позже.",
            PassState.Done when r.Waiting > 0 || r.Checking > 0 => $"Синхронизировано. Ждут своей очереди: {r.Waiting + r.Checking}.",
            PassState.Done => "Всё синхронизировано.",
            PassState.Stopped => "Синхронизация остановлена.",
            PassState.Offline => $"Нет связи с облаком, сделанное сохранено. Попробую в {when}.",
            PassState.NeedLogin => "Сервер завершил сессию, нужен новый вход.",
            PassState.OtherAccount => "Папка синхронизирована с другим аккаунтом, ничего не делаю.",
            PassState.ConfirmDelete => $"Придержано удалений: {r.Held}. Ответьте в окне программы.",
            PassState.AllowanceUsed => $"Дневная норма скачивания использована, продолжу в {when}.",
            PassState.CapReached => $"Дневной лимит скачивания хранилища исчерпан, продолжу в {when}.",
            PassState.StorageRefused => $"Хранилище не отдаёт файлы, попробую в {when}.",
            PassState.DiskFull => $"На диске {drive} мало места (нужно оставить {Size(DiskSync.Reserve)} свободными), попробую в {when}.",
            PassState.CloudFull => "Место в облаке закончилось" +
                (used is { } u ? $": занято {Size(u)}" + (limit is { } l ? $" из {Size(l)}" : "") : "") +
                ". Новые файлы ждут, пока освободится место.",
            _ => "Папка недоступна или запись о синхронизации не читается, ничего не делаю.",
        };
    }

    /// <summary>The computer's disk a folder is on, such as "C:".</summary>
    public static string? DriveOf(string? folder) =>
        folder is null ? null : Path.TrimEndingDirectorySeparator(Path.GetPathRoot(Path.GetFullPath(folder)) ?? "");

    public static string DriveLabel() => "IXVERIO Cloud";

    /// <summary>The drive label with the free space in the cloud.</summary>
    public static string DriveLabel(long used, long? limit) =>
        limit is { } l ? $"{DriveLabel()} · свободно {Size(Math.Max(0, l - used))}" : DriveLabel();

    /// <summary>The tail of the space line: the plan and until when it runs.</summary>
    public static string Plan(string? plan, DateTimeOffset? until, long? limit) => (plan, until) switch
    {
        (null, _) => limit is null ? "" : " · бесплатный объём",
        (_, { } end) when end < DateTimeOffset.Now => $" · тариф «{plan}» закончился {end.ToLocalTime():dd.MM.yyyy}",
        (_, { } end) => $" · тариф «{plan}» до {end.ToLocalTime():dd.MM.yyyy}",
        _ => $" · тариф «{plan}»",
    };
}
