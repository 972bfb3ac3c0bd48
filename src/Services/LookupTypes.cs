using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Daltedor.Revit.Services;

/// <summary>
/// Per-asset shape of the lookup response. Wire keys are camelCase.
/// </summary>
public sealed record LookupAsset(
    [property: JsonPropertyName("id")]             string Id,
    [property: JsonPropertyName("name")]           string Name,
    [property: JsonPropertyName("sourceFileName")] string SourceFileName,
    [property: JsonPropertyName("createdAt")]      string CreatedAt,
    [property: JsonPropertyName("updatedAt")]      string UpdatedAt,
    [property: JsonPropertyName("thumbnailUrl")]   string ThumbnailUrl);

/// <summary>
/// The list sits under an "assets" key, so the body must be a JSON object rather than a bare array.
/// A body without that key deserializes with Assets left null.
/// </summary>
public sealed record LookupResponse(
    [property: JsonPropertyName("assets")]
    IReadOnlyList<LookupAsset> Assets);

/// <summary>
/// Shape of the server's presigned-URL response for direct uploads.
/// </summary>
public sealed record UploadUrlResponse(
    [property: JsonPropertyName("id")]              string Id,
    [property: JsonPropertyName("uploadUrl")]       string UploadUrl,
    [property: JsonPropertyName("storageFilename")] string StorageFilename,
    [property: JsonPropertyName("isUpdate")]        bool IsUpdate,
    [property: JsonPropertyName("versionNumber")]   int VersionNumber);
