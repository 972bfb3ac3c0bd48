/*
 * Immutable records that carry API responses: an uploaded image's id and URL, an add-on status
 * with its message, and a generic result holding either a value or a failure kind plus a status
 * code.
 */
namespace Daltedor.Revit.Services;

public sealed record ImageUploadResponse(string Id, string WebUrl);

public sealed record AddonStatusMessage(string Title, string Body, string UpgradeUrl);

public sealed record AddonStatusResult(
    string Linkage,
    string Status,
    string LatestVersion,
    AddonStatusMessage Message);

public sealed record ApiResult<T>
{
    public required UploadFailureKind FailureKind { get; init; }

    public required int StatusCode { get; init; }

    public T? Value { get; init; }

    public string? ExistingAssetId { get; init; }

    public string? Message { get; init; }

    /// <summary>
    /// Success depends only on FailureKind being None; StatusCode is not checked, so a failure
    /// built with code 200 still reports false.
    /// </summary>
    public bool IsSuccess => FailureKind == UploadFailureKind.None;

    public static ApiResult<T> Success(T value, int statusCode) => new()
    {
        FailureKind = UploadFailureKind.None,
        StatusCode = statusCode,
        Value = value,
    };

    /// <summary>
    /// Value stays at its default here, so callers should check IsSuccess before reading it.
    /// </summary>
    public static ApiResult<T> Failure(
        UploadFailureKind kind,
        int statusCode,
        string? message = null,
        string? existingAssetId = null) => new()
    {
        FailureKind = kind,
        StatusCode = statusCode,
        Message = message,
        ExistingAssetId = existingAssetId,
    };
}
