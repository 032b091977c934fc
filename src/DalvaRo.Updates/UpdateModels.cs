/*
 * Checks signed update metadata and downloaded installers before they may be installed. Verify
 * checks an envelope's ECDSA signature with the key from UpdateSigning.Load. It then reads the
 * signed payload as a NativeRelease and checks it against an UpdateProduct's name and URL rules.
 * VerifyFileAsync checks a downloaded file against that release's size and hashes, RejectLinks and
 * Inside guard the paths, and UpdateInstallPolicy decides when a verified update may run.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DalvaRo.Updates;
/// <summary>
/// Reads the key and publisher from a JSON resource embedded in this assembly; a missing resource
/// or a JSON null both throw InvalidDataException.
/// </summary>
public sealed record UpdateSigning(string PublicKey, string Publisher) { public static UpdateSigning Load() { using var stream=typeof(UpdateSigning).Assembly.GetManifestResourceStream("SamsungSync.UpdateSigning.json") ?? throw new InvalidDataException("Update signing configuration is missing."); return JsonSerializer.Deserialize<UpdateSigning>(stream,UpdateCatalog.Json) ?? throw new InvalidDataException("Invalid update signing configuration."); } }
public sealed record UpdateProduct(string Id,string Slug,string FilePrefix)
{
 /// <summary>
 /// Id must equal the release's Product, and Slug and FilePrefix build the file name and URL that a
 /// release must match exactly.
 /// </summary>
 public static UpdateProduct Desktop{get;}=new("ZALDEREN.SamsungSync.Desktop","samsung-sync","Samsung-Sync-Setup");
 public static UpdateProduct Admin{get;}=new("ZALDEREN.SamsungSync.Admin","samsung-sync-admin","Samsung-Sync-Admin-Setup");
 public string Feed=>$"https://downloads.example/updates/{Slug}/windows/stable.json";
 public string AssetName(string version)=>$"{FilePrefix}-{version}.exe";
 public string AssetUrl(string version)=>$"https://downloads.example/downloads/{Slug}/{version}/{AssetName(version)}";
}
public static class UpdateCatalog
{
 public const int MaximumEnvelope=512*1024;
 public static JsonSerializerOptions Json{get;}=new(JsonSerializerDefaults.Web){PropertyNameCaseInsensitive=true};
 public static Version ParseVersion(string value){if(value==null||!Regex.IsMatch(value,@"^(0|[1-9]\d{0,3})\.(0|[1-9]\d{0,3})\.(0|[1-9]\d{0,3})$",RegexOptions.CultureInvariant)||!Version.TryParse(value,out var v))throw new InvalidDataException("Invalid release version.");return v;}
 public static NativeRelease Verify(string envelope,string publicKey,UpdateProduct product,Version current)
 {
  // The catch filter wraps only the listed exception types; an InvalidDataException thrown inside
  // passes through with its own message.
  try
  {
   if(envelope.Length>MaximumEnvelope)throw new InvalidDataException("Update metadata is too large.");
   using var document=JsonDocument.Parse(envelope);
   var payload=Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);var sig=Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
   using var key=System.Security.Cryptography.ECDsa.Create();key.ImportFromPem(publicKey.AsSpan());
   // The key must be 256 bits and the signature must be a DER sequence over the SHA-256 of the
   // exact payload bytes; only then are those bytes deserialized.
   if(key.KeySize!=256||!key.VerifyData(payload,sig,System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence))throw new InvalidDataException("Update metadata signature is not valid.");
   var release=JsonSerializer.Deserialize<NativeRelease>(payload,Json)??throw new InvalidDataException("Empty release.");
   // The test is less-than, so a release with the same version as current is still accepted.
   if(release.Product!=product.Id||release.Runtime!="win-x64"||ParseVersion(release.Version)<current)throw new InvalidDataException("Wrong application, runtime or older update.");
   // Size must lie between 1 KiB and 512 MiB, Sha256 must be 64 hex characters, and Sha512 must
   // decode to 64 bytes.
   if(release.Name!=product.AssetName(release.Version)||release.Url!=product.AssetUrl(release.Version)||release.Size<1024||release.Size>512L*1024*1024||release.Sha256.Length!=64||!release.Sha256.All(Uri.IsHexDigit)||Convert.FromBase64String(release.Sha512).Length!=64||release.Summary.Length>2000||release.Changes.Length>30||release.Changes.Any(x=>x.Length>1000))throw new InvalidDataException("Invalid release asset.");
   return release;
  }catch(Exception ex) when(ex is JsonException or FormatException or KeyNotFoundException or System.Security.Cryptography.CryptographicException or ArgumentException or NullReferenceException){throw new InvalidDataException("Untrusted update metadata.",ex);}
 }
 /// <summary>
 /// Walks up from the full path through each parent until GetDirectoryName returns null, rejecting
 /// any existing entry marked as a reparse point; parts that don't exist are skipped.
 /// </summary>
 public static void RejectLinks(string path){for(var current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current)){if((File.Exists(current)||Directory.Exists(current))&&((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0))throw new InvalidDataException("Update paths cannot contain links or junctions.");}}
 /// <summary>
 /// The added separator keeps a root of C:\App from matching C:\AppData\x, and it also makes the
 /// root path itself fail.
 /// </summary>
 public static void Inside(string root,string path){var full=Path.GetFullPath(path);var prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;if(!full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Update path is outside the application profile.");RejectLinks(path);}
 public static async Task VerifyFileAsync(string path,NativeRelease release,CancellationToken ct)
 {
  RejectLinks(path);
  await using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,128*1024,true);
  // The length must equal the signed size before any reading, so a partial download fails early.
  if(file.Length!=release.Size)throw new InvalidDataException("Incomplete update file.");
  var header=new byte[2];await file.ReadExactlyAsync(header,ct);
  if(header[0]!=0x4d||header[1]!=0x5a)throw new InvalidDataException("The update is not a Windows installer.");
  // Rewinds after the header read so that both hashes, fed in one pass, cover the file from its
  // first byte.
  file.Position=0;
  using var sha256=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
  using var sha512=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA512);
  var buffer=new byte[128*1024];int read;
  while((read=await file.ReadAsync(buffer,ct))>0){sha256.AppendData(buffer,0,read);sha512.AppendData(buffer,0,read);}
  if(!Convert.ToHexString(sha256.GetHashAndReset()).Equals(release.Sha256,StringComparison.OrdinalIgnoreCase)||Convert.ToBase64String(sha512.GetHashAndReset())!=release.Sha512)throw new InvalidDataException("Update checksum mismatch.");
 }
}
public static class UpdateInstallPolicy
{
 /// <summary>
 /// Every guard must hold. An explicit request then installs at once; otherwise the app must be
 /// inactive and idle for three minutes, so two idle minutes give false.
 /// </summary>
 public static bool CanInstall(bool verifiedUpdate,bool installedCopy,bool busy,bool transferRunning,bool ownedWindowOpen,bool appActive,TimeSpan idle,bool explicitlyRequested=false)=>verifiedUpdate&&installedCopy&&!busy&&!transferRunning&&!ownedWindowOpen&&(explicitlyRequested||!appActive&&idle>=TimeSpan.FromMinutes(3));
}
