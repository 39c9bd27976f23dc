namespace PriteTro;

/// <summary>The server refused a call: its HTTP status and the "code" of its answer.</summary>
public sealed class ApiException(int status, string code) : Exception($"{status} {code}")
{
    public int Status { get; } = status;

    public string Code { get; } = code;
}
