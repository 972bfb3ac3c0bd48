/*
 * Immutable snapshot of everything StageViews reads to choose a stage's text, buttons and radios.
 * The type is a record with init-only properties, so a changed state is a new object, made fresh
 * or with a with expression, and never an edited one.
 */
using Daltedor.Revit.Services;

namespace Daltedor.Revit.UI;

public sealed record PaletteContext
{
    public bool HasApiKey { get; init; }
    public bool HasDocument { get; init; }
    public bool ActiveViewIs3D { get; init; }
    public bool HasSelection { get; init; }
    public bool WasJustUnlinked { get; init; }
    public bool SessionUnauthorized { get; init; }
    public ExportRadioId SelectedRadio { get; init; }
    public string LastAssetName { get; init; } = string.Empty;
    /// <summary>
    /// Passed with NowUnixSeconds to RelativeTime.FormatRelativeTo to build the 'Last export' and
    /// 'Last update' text, so both values must use the same unit.
    /// </summary>
    public long LastExportSuccessAt { get; init; }
    public long NowUnixSeconds { get; init; }
    public bool BannerShowing { get; init; }
    public ExportKind BannerKind { get; init; }
    public string BannerHeadline { get; init; } = string.Empty;
    public bool BannerHasWebUrl { get; init; }
    public bool KnownPriorAsset { get; init; }
    /// <summary>
    /// Read only by the Ready stage, and only when the active view isn't 3D; StageViews writes the
    /// other Ready hints itself.
    /// </summary>
    public string ReadyHint { get; init; } = string.Empty;
    public string LinkingSubText { get; init; } = string.Empty;
    public UploadPhase UploadPhase { get; init; }
    public string ExportingSubText { get; init; } = string.Empty;
    public string FailureCopy { get; init; } = string.Empty;
}
