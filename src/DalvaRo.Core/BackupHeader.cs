/*
 * Immutable record holding a backup's product name, format, identifier, salt string and iteration
 * count.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace DalvaRo.Core;

public sealed record BackupHeader(
    string Product,
    int Format,
    string Id,
    string Salt,
    int Iterations);
