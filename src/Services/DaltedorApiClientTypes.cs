/*
 * Immutable records that System.Text.Json binds to the server's upload-completion and
 * thumbnail-attach JSON replies; each property is tied to an explicit camelCase key through
 * JsonPropertyName, so the PascalCase C# names need no naming policy.
 */
using System.Text.Json.Serialization;

namespace Daltedor.Revit.Services;

/// <summary>
/// Shape of the server's complete-upload response.
/// </summary>
public sealed record CompleteResponse(
    [property: JsonPropertyName("id")]            string Id,
    [property: JsonPropertyName("name")]          string Name,
    [property: JsonPropertyName("glbUrl")]        string GlbUrl,
    [property: JsonPropertyName("thumbnailUrl")]  string ThumbnailUrl,
    [property: JsonPropertyName("isUpdate")]      bool IsUpdate,
    [property: JsonPropertyName("renderState")]   string RenderState,
    [property: JsonPropertyName("createdAt")]     string CreatedAt,
    [property: JsonPropertyName("updatedAt")]     string UpdatedAt,
    [property: JsonPropertyName("versionId")]     string VersionId,
    [property: JsonPropertyName("versionNumber")] int VersionNumber,
    [property: JsonPropertyName("webUrl")]        string WebUrl);

/// <summary>
/// Reply to attaching a thumbnail, reusing the versionId and thumbnailUrl keys also found in
/// CompleteResponse.
/// </summary>
public sealed record AttachThumbnailResponse(
    [property: JsonPropertyName("success")]      bool Success,
    [property: JsonPropertyName("versionId")]    string VersionId,
    [property: JsonPropertyName("thumbnailUrl")] string ThumbnailUrl);
