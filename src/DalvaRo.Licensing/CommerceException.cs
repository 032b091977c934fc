using System.Text.Json;

namespace DalvaRo.Licensing;

/// <summary>
/// A failure reported by the commerce server, carrying the server's error
/// code and the HTTP status.
/// </summary>
public sealed class CommerceException(string message, string? code, int status)
    : IOException(message)
{
    public string? Code { get; } = code;
    public int Status { get; } = status;
}
