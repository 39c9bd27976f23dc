namespace PriteTro.Transfer.Protocol;

/// <summary>A file that came from a phone: when, from whom, and where it was put.</summary>
public sealed record Received(DateTime At, string From, string Path);
