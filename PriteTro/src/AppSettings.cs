using System.Runtime.InteropServices;

namespace PriteTro;

/// <summary>Где лежат вещи здесь, что копировать и куда — в одном месте.</summary>
public sealed record AppSettings
{
	/// <summary>Сервер по умолчанию.</summary>
	public const string DefaultServer = "https://cloud.example";

	/// <summary>Прежний адрес сервера. Только с ним настройка переводится на новый сама — любой другой адрес остаётся как есть.</summary>
	public const string OldServer = "https://legacy.example/cloud";

	public string Server { get; init; } = DefaultServer;

	/// <summary>Папка с данными приложения.</summary>
	public string? Folder { get; init; }

	/// <summary>Где лежит копия облака. Пустое — IXVERIO Cloud в профиле.</summary>
	public string? SyncFolder { get; init; }
	public string DriveLetter { get; init; } = "U";
	public const long DefaultAllowanceMb = 700;
	/// <summary>
	/// Megabytes per day; a missing JSON value keeps this default.
	/// </summary>
	public long DailyAllowanceMb { get; init; } = DefaultAllowanceMb;

	public bool WifiOn { get; init; }

	public CopyFolder[] CopyFolders { get; init; } = [];

	/// <summary>Папка с данными по умолчанию — в локальных данных приложений.</summary>
	public static string DefaultHome => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVERIO Cloud Sync");

	/// <summary>Копия облака по умолчанию — папка в профиле пользователя.</summary>
	public static string DefaultSyncFolder => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "IXVERIO Cloud");

	[DllImport("shell32.dll")]
	private static extern int SHGetKnownFolderPath(
		[MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);

	/// <summary>Папка для файлов с телефона — в Downloads. Null — если она оказалась бы внутри копии облака.</summary>
	public string? WifiFolder()
	{
		// настоящий путь Downloads — его могли перенести
		var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
		// The shell allocates the returned path, so it is freed below only when the call reports
		// success (zero); otherwise the profile Downloads path built above stays in use.
		if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, 0, out var at) == 0)
		{
			downloads = Marshal.PtrToStringUni(at) ?? downloads;
			Marshal.FreeCoTaskMem(at);
		}
		// The full path is taken so that the Inside check compares absolute paths.
		var folder = Path.GetFullPath(Path.Combine(downloads, "С телефона"));
		// With no copy folder set, the phone folder is always returned; it is refused when it
		// equals or lies under the copy folder, which an empty value puts in the profile.
		return SyncFolder is { } s && Inside(folder, s.Length > 0 ? s : DefaultSyncFolder) ? null : folder;
	}

	// путь совпадает с папкой или лежит внутри неё
	private static bool Inside(string path, string folder) =>
		(Path.TrimEndingDirectorySeparator(path) + Path.DirectorySeparatorChar)
		.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

	/// <summary>Настройка со старым сервером переводится на сервер по умолчанию; любой другой адрес остаётся как есть.</summary>
	public AppSettings Moved() =>
		string.Equals(Server.Trim().TrimEnd('/'), OldServer, StringComparison.OrdinalIgnoreCase)
			? this with { Server = DefaultServer }
			: this;

	public static AppSettings Load(string home)
	{
		// A file holding JSON null deserializes to null and is replaced by defaults, just like a
		// missing or unreadable file.
		try { return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path.Combine(home, "settings.json")))
			?? new(); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
		{ return new(); } // нет файла — ещё не настраивались, битый — та же новая
	}

	public void Save(string home)
	{
		// The data folder may not exist on the first save.
		Directory.CreateDirectory(home);
		var path = Path.Combine(home, "settings.json");
		// запись во временный файл и замена — падение посреди записи
		// не оставляет файл настроек записанным наполовину
		File.WriteAllText(path + ".new", System.Text.Json.JsonSerializer.Serialize(
			this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
		// The replace step runs only after the whole text is written; a leftover .new file is
		// overwritten on the next save.
		File.Move(path + ".new", path, overwrite: true);
	}
}
