namespace PriteTro;

/// <summary>Вошедший пользователь.</summary>
public sealed record Person(string FirstName, string LastName, string Phone, string Email, bool HasAvatar)
{
	/// <summary>
	/// The trimmed full name wins whenever it is not blank; otherwise the phone is shown.
	/// </summary>
	public string Shown => (FirstName + " " + LastName).Trim() is { Length: > 0 } n ? n : Phone ?? Email ?? "";
	/// <summary>
	/// Takes the first letter of each non-blank name part, upper-cased; with both parts blank it
	/// falls back to "U".
	/// </summary>
	public string Initials =>
		string.Concat((new[] { FirstName, LastName }).Where(x => !string.IsNullOrWhiteSpace(x))
			.Select(x => char.ToUpperInvariant(x.Trim()[0]))) is { Length: > 0 } a ? a : "U";
}

/// <summary>Место в облаке: занято, предел, тариф и срок его действия.</summary>
public sealed record Space(long Used, long? Limit, string? Plan, DateTimeOffset? PlanUntil);
