namespace Daltedor.Revit.Services;

/// <summary>
/// How one upload ended. FailureKind is None on success.
/// </summary>
public sealed class UploadResult
{
    public bool Success { get; init; }
    public string AssetId { get; init; } = string.Empty;
    public string AssetName { get; init; } = string.Empty;
    public int VersionNumber { get; init; }
    public string WebUrl { get; init; } = string.Empty;
    public bool RecoveredFromConflict { get; init; }
    public UploadFailureKind FailureKind { get; init; }
    public string FailureMessage { get; init; } = string.Empty;
}
