namespace DalvaRo.Desktop;

/// <summary>One USB request to the worker process, sent as one JSON line; ObjectId carries the expected object for "delete" and the local file for "backup-upload".</summary>
internal sealed record MtpWorkerRequest(string Command, string? Connection, string? Path, int Count, string? ObjectId = null);
