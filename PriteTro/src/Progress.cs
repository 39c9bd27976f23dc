namespace PriteTro;

/// <summary>Полоса прогресса. <paramref name="Done"/>/<paramref name="Total"/> —
/// файлы в очереди (скачаны/отправлены), <paramref name="FileBytes"/>/<paramref name="FileSize"/>
/// — байты текущего файла. <paramref name="Up"/> отличает
/// исходящую из облака полосу от входящей.</summary>
public sealed record Progress(int Done, int Total, string File, long FileBytes, long FileSize,
    bool Up = false);
