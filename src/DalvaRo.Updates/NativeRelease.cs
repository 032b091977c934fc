namespace DalvaRo.Updates;

using System.Security.Cryptography;
using System.Text.Json;

/// <summary>Signed native release entry exposed only after the release envelope is verified.</summary>
public sealed record NativeRelease(string Product, string Runtime, string Version, string Name, string Url, long Size, string Sha256, string Sha512, string Summary)
{
    public string Title { get; init; } = "";
    public string[] Changes { get; init; } = Array.Empty<string>();
}
