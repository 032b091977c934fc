/*
 * Walks the phone's shared storage breadth-first over an MTP connection and sorts files by
 * extension into backup categories. Each accepted object is kept in an inventory keyed by path. In
 * a folder with an app-info.json descriptor, the listed APKs are checked against the folder
 * listing, and their SHA-256 values are attached to the matching items. ValidateAsync and
 * OpenAsync use that inventory, so ScanAsync must run first, and they refuse any file whose id,
 * size or modified time has changed since the scan. RestoreToPhoneAsync is separate: it rehashes
 * each local file, uploads it into a new folder and reads it back to compare hashes.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DalvaRo.Core;

public sealed class MtpBackupSource(IMtpConnection connection,IProgress<string>? progress=null):IBackupSource,IBackupCoverage
{
 IMtpConnection connection=connection; IProgress<string>? progress=progress;
 /// <summary>
 /// Filled by ScanAsync and cleared at the start of every scan, so items from an earlier scan fail
 /// validation.
 /// </summary>
 readonly Dictionary<string,MtpObject> inventory=new(StringComparer.Ordinal);
 public PhoneDevice Device=>connection.Device; public IReadOnlyList<string> Warnings{get;private set;}=Array.Empty<string>();
 /// <summary>
 /// Checks run in order and the first match wins: "/Notes/a.txt" gives Notes, while
 /// "/Download/a.txt" falls through to Documents. On the Notes line, &amp;&amp; binds tighter than
 /// ||, so the folder test applies only to the four listed extensions. Unlisted extensions return
 /// null, and the scan skips them.
 /// </summary>
 public static BackupCategory? Category(string path)
 {
  string e=Path.GetExtension(path).ToLowerInvariant(), lower=path.ToLowerInvariant();
  if(e is ".vcf" or ".adlcontacts")return BackupCategory.Contacts;
  if(e is ".ics" or ".adlcalendar")return BackupCategory.Calendars;
  if(e is ".apk" or ".adlapps"||Path.GetFileName(path)=="app-info.json")return BackupCategory.Apps;
  if(e is ".sdoc"or".sdocx"or".snb"||(lower.Contains("/notes/")||lower.Contains("/samsung notes/"))&&e is ".pdf"or".txt"or".md"or".docx")return BackupCategory.Notes;
  if(e is ".m4a"or".mp3"or".wav"or".amr"or".3ga"or".ogg"or".flac"or".opus")return BackupCategory.Recordings;
  if(e is ".pdf"or".ppt"or".doc"or".xls"or".txt"or".csv"or".rtf"or".odt"or".docx"or".xlsx"or".pptx"or".json"or".epub"or".md")return BackupCategory.Documents;return null;
 }
 /// <summary>
 /// Matched case-insensitively, and only for folders directly inside a storage root. Folders at any
 /// deeper level are all followed.
 /// </summary>
 static readonly string[] allowed={"Documents","Download","Downloads","Music","Recordings","Voice Recorder","Sounds","Notes","Samsung Notes","SamsungNotes","DalvaRo"};
 static bool FolderAllowed(string name)=>allowed.Contains(name,StringComparer.OrdinalIgnoreCase);
 public async Task<BackupInventory> ScanAsync(CancellationToken ct)
 {
  // seen is keyed by object id, so an object reached twice is handled once, and its count drives
  // the 200000 limit below.
  inventory.Clear();var result=new List<BackupItem>();var warnings=new List<string>();var queue=new Queue<(string Path,int Depth)>();var seen=new HashSet<string>(StringComparer.Ordinal);
  var rootFolders=(await connection.ChildrenAsync("/",ct)).Where(root=>root.IsDirectory&&!root.IsLink&&MtpPhoneStorage.IsDirectChild("/",root.Path));
  foreach(var folder in rootFolders)queue.Enqueue((folder.Path,0));
  // If no storage root is listed, an access error is thrown instead of returning an empty
  // inventory.
  if(queue.Count==0)throw new PhoneStorageAccessException("Unlock your Samsung and allow USB File transfer to access exported backups and shared files.");
  while(queue.TryDequeue(out var folder))
  {
   ct.ThrowIfCancellationRequested();progress?.Report($"Finding backup files · {result.Count:N0} found");
   IReadOnlyList<MtpObject> children;
   // Only non-unavailability IO errors skip the folder with a warning. Unavailability and all
   // other exceptions propagate.
   try{children=await connection.ChildrenAsync(folder.Path,ct);}catch(Exception ex)when(ex is IOException&&!PhoneUnavailableException.IsUnavailable(ex)){warnings.Add("Could not read "+folder.Path);continue;}
   var checksums=new Dictionary<string,string>(StringComparer.Ordinal);
   var descriptor=children.FirstOrDefault(child=>!child.IsDirectory&&child.Path.EndsWith("/app-info.json",StringComparison.Ordinal));
   if(descriptor is not null)try
   {
    // The 1 MiB cap is checked against the reported size and again against the bytes actually
    // read.
    if(descriptor.Size>1048576)throw new InvalidDataException("App inventory is too large.");
    await using var stream=await connection.OpenReadAsync(descriptor.Path,ct);using var memory=new MemoryStream();var buffer=new byte[65536];int read;
    while((read=await stream.ReadAsync(buffer,ct))>0){if(memory.Length+read>1048576)throw new InvalidDataException("App inventory is too large.");memory.Write(buffer,0,read);}
    using var document=JsonDocument.Parse(memory.ToArray());
    if(document.RootElement.GetProperty("format").GetString()!="ZALDEREN_APP_1")throw new InvalidDataException("Invalid app inventory.");
    foreach(var part in document.RootElement.GetProperty("files").EnumerateArray())
    {
     string name=part.GetProperty("name").GetString()??"",sha=part.GetProperty("sha256").GetString()??"";
     // Each entry must be base.apk or split-NNN.apk, carry a lowercase 64-character hex SHA-256,
     // and match a sibling file of the declared size. Any failure discards the whole set.
     if(!System.Text.RegularExpressions.Regex.IsMatch(name,"^(base|split-[0-9]{3})\\.apk$")||!System.Text.RegularExpressions.Regex.IsMatch(sha,"^[a-f0-9]{64}$")||!children.Any(child=>!child.IsDirectory&&child.Path==folder.Path+"/"+name&&child.Size==part.GetProperty("size").GetInt64()))throw new InvalidDataException("An exported APK is missing or incomplete.");
     checksums.Add(name,sha);
    }
    // A duplicate name makes Add throw ArgumentException, which the catch below treats as an
    // invalid export and which empties checksums.
    if(!checksums.ContainsKey("base.apk")||checksums.Count>200)throw new InvalidDataException("Incomplete APK set.");
   }
   catch(Exception ex)when(ex is System.Text.Json.JsonException or InvalidDataException or KeyNotFoundException or ArgumentException or InvalidOperationException)
   {checksums.Clear();warnings.Add("An app export is incomplete or invalid: "+folder.Path);}
   foreach(var child in children)
   {
    // seen.Add both tests and records the id, so the skip conditions placed before it keep skipped
    // objects out of the count.
    if(child.IsLink||!MtpPhoneStorage.IsDirectChild(folder.Path,child.Path)||!seen.Add(child.ObjectId)||MtpPhoneStorage.Excluded(child.Path))continue;
    if(child.IsDirectory)
    {
     // Depth 0 means the folder is a storage root, so only its allowed child folders are queued.
     bool include=folder.Depth!=0||FolderAllowed(child.Path.Split('/').Last());
     if(!include)continue;
     // The warning repeats for each folder over the limit, but the list is deduplicated at the
     // end.
     if(folder.Depth>=32||seen.Count>200000){warnings.Add("Some folders exceeded the backup scan limit.");continue;}
     // Restore output folders are not queued, so files placed there by a restore are not backed up
     // again.
     if(!child.Path.Contains("/DalvaRo/Restored/",StringComparison.OrdinalIgnoreCase))queue.Enqueue((child.Path,folder.Depth+1));continue;
    }
    // A negative size is skipped, along with uncategorised files.
    var cat=Category(child.Path);if(cat is null||child.Size<0)continue;
    // An APK in a folder with a descriptor, or on an export path, is kept only if it appears in
    // the verified checksums. APKs elsewhere are kept without a hash.
    if(Path.GetExtension(child.Path).Equals(".apk",StringComparison.OrdinalIgnoreCase)&&(descriptor is not null||child.Path.Contains("/ZALDEREN-Export-",StringComparison.Ordinal))&&!checksums.ContainsKey(Path.GetFileName(child.Path)))
    {warnings.Add("An incomplete helper APK set was excluded: "+folder.Path);continue;}
    string relative=child.Path.TrimStart('/');
    // SafeRelative serves only as a check here; its result is discarded.
    try{BackupVault.SafeRelative($"{cat.Value}/{relative}");}catch(InvalidDataException){warnings.Add("A filename cannot be safely restored on Windows: "+child.Path);continue;}
    inventory.Add(child.Path,child);
    result.Add(new(child.Path,relative,cat.Value,child.Size,child.ObjectId,child.Modified,checksums.GetValueOrDefault(Path.GetFileName(child.Path))));
   }
  }
  // At most 30 distinct warnings are kept, and they are also exposed through Warnings.
  Warnings=warnings.Distinct().Take(30).ToArray();return new(result,Warnings);
 }
 public async Task ValidateAsync(BackupItem item,CancellationToken ct)
 {
  if(!inventory.TryGetValue(item.Source,out var scanned))throw new IOException("Choose a file from the current backup inventory.");
  var current=await connection.FileAsync(item.Source,ct);
  // Any difference from the scanned entry, including a changed object id at the same path, forces
  // a rescan.
  if(current.IsDirectory||current.IsLink||current.Path!=scanned.Path||current.ObjectId!=scanned.ObjectId||current.Size!=scanned.Size||current.Modified!=scanned.Modified)throw new IOException("The backup source changed. Scan again before backing it up.");
 }
 public async Task<Stream> OpenAsync(BackupItem item,CancellationToken ct){await ValidateAsync(item,ct);return await connection.OpenReadAsync(item.Source,ct);}
 public static async Task<string> RestoreToPhoneAsync(IMtpConnection connection,IMtpBackupWriter writer,string localFolder,IReadOnlyList<BackupFile> files,IProgress<BackupObservation>? progress,CancellationToken ct)
 {
  // The first storage root listed is used as the restore target.
  var rootFolder=(await connection.ChildrenAsync("/",ct)).FirstOrDefault(root=>root.IsDirectory&&!root.IsLink&&MtpPhoneStorage.IsDirectChild("/",root.Path))
   ?? throw new PhoneStorageAccessException("The phone does not expose writable shared storage.");
  // A fresh GUID folder on each call means one restore never overwrites the files of another.
  string destination=$"{rootFolder.Path}/Documents/DalvaRo/Restored/{Guid.NewGuid():N}";
  for(int i=0;i<files.Count;i++)
  {
   ct.ThrowIfCancellationRequested();var file=files[i];string local=BackupVault.Inside(localFolder,file.RelativePath);
   // FileShare.Read keeps other writers out while the file is hashed and uploaded.
   await using var locked=new FileStream(local,FileMode.Open,FileAccess.Read,FileShare.Read);
   if(locked.Length!=file.Size||Convert.ToHexStringLower(await SHA256.HashDataAsync(locked,ct))!=file.Sha256)throw new IOException("A restored PC file changed before transfer.");
   // completed copies i because the for variable is shared across iterations, and the progress
   // lambda runs later.
   string remote=$"{destination}/{BackupVault.SafeRelative(file.RelativePath)}";var completed=i;
   Progress<StorageProgress> transfer=new(value=>progress?.Report(new("Sending "+file.RelativePath,completed,files.Count,value.Bytes,value.TotalBytes)));
   await writer.UploadBackupFileAsync(local,remote,ct,transfer);
   // A cheap size check comes first; the full read-back hash below then confirms the content.
   if((await connection.FileAsync(remote,ct)).Size!=file.Size)throw new IOException("The phone did not confirm the complete restored file. PC copies are preserved.");
   progress?.Report(new("Verifying restored file on phone: "+file.RelativePath,i,files.Count,0,file.Size));
   await using var stream=await connection.OpenReadAsync(remote,ct);
   if((await BackupVault.HashAsync(stream,file.Size,ct,bytes=>progress?.Report(new("Verifying restored file on phone: "+file.RelativePath,completed,files.Count,bytes,file.Size))))!=file.Sha256)throw new IOException("Phone restore verification failed. PC copies are preserved.");
   progress?.Report(new("Verified on phone: "+file.RelativePath,i+1,files.Count,0,0));
  }
  return destination;
 }
}
