namespace PriteTro;

/// <summary>
/// Запись ленты активности («Обзор»): момент, событие и относительный путь. Откуда берётся, чем
/// отличается журнал от облака в палитре, сколько держим — в <c>ОБЗОР.md</c>.
/// </summary>
public sealed record Activity(DateTimeOffset At, string What, string Path, Guid? Node = null)
{
    /// <summary>
    /// Лента «в облаке»: новейшие файлы облачной карты. «Новизна» — время создания в облаке
    /// (<see cref="CloudFile.CreatedAt"/>), их <b>и</b> показываем: выбирать и отсекать по
    /// двум разным полям значило бы сортировать значения, которые на экран не попали.
    /// Пути относительны — считаются от корня.
    /// </summary>
    public static IReadOnlyList<Activity> Newest(IEnumerable<CloudFile> files, int count) =>
        files.OrderByDescending(f => f.CreatedAt).Take(count)
            .Select(f => new Activity(f.CreatedAt, "В облаке",
                System.IO.Path.Combine(f.Folder.Split('/', '\\')
                    .Where(p => p.Trim() is not ("" or "." or ".."))
                    .Append(f.Name).ToArray()),
                Node: f.NodeId)).ToList();
}
