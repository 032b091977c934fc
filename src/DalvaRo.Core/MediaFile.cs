using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace DalvaRo.Core;

/// <summary>A file discovered on the phone.</summary>
public record MediaFile(
    string RemotePath,
    long Size,
    DateTimeOffset Modified,
    string Source,
    string Kind)
{
    public string Name => RemotePath[(RemotePath.LastIndexOf('/') + 1)..];
    [JsonIgnore] public string SizeLabel => MediaTypes.SizeLabel(Size);

    /// <summary>Stable identity on the phone: short hash of the full path.</summary>
    public string Id => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(RemotePath)))[..12];
}

/// <summary>Fingerprint of a file: size, modification time and SHA-256.</summary>
public record Fingerprint(long Size, DateTimeOffset Modified, string Sha256);
