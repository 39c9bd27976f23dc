namespace PriteTro;

/// <summary>Файл облака: узел, версия, имя, размер, отпечаток. Folder — папка файла, пустое — корень облака.</summary>
public sealed record CloudFile(
	Guid NodeId, Guid VersionId, string Name, long Size, string Sha256,
	DateTimeOffset? CapturedAt, DateTimeOffset CreatedAt, string Folder = "");

/// <summary>Ссылка на скачивание файла с его отпечатком и размером.</summary>
public sealed record DownloadLink(Uri Url, string Sha256, long Size);
