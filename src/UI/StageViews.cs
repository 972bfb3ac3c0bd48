/*
 * Turns a palette stage and a PaletteContext snapshot into a StageView that describes the status
 * line, texts, radios, callout and buttons. DefaultStageView sends each stage to its own private
 * builder. The builders for linked stages start from LinkedBase, which fills in the connected
 * status and the 'Last export' line, and then override fields with a with expression. Blocked
 * views and notices are built from a VersionVerdict, not from the context. BannerHeadlineFor and
 * FailureCopyFor produce headline and failure text of the kind the context carries in
 * BannerHeadline and FailureCopy.
 */
using Daltedor.Revit.Services;

namespace Daltedor.Revit.UI;

public static class StageViews
{
    /// <summary>
    /// Blocked has no case here, so it throws like any other unlisted value; in this code a Blocked
    /// view is built only by BuildBlocked.
    /// </summary>
    public static StageView DefaultStageView(PaletteStage stage, PaletteContext ctx) => stage switch
    {
        PaletteStage.SignedOut => BuildSignedOut(ctx),
        PaletteStage.Linking => BuildLinking(ctx),
        PaletteStage.Ready => BuildReady(ctx),
        PaletteStage.Replace => BuildReplace(ctx),
        PaletteStage.Exporting => BuildExporting(ctx),
        PaletteStage.Uploading => BuildUploading(ctx),
        PaletteStage.Failure => BuildFailure(ctx),
        _ => throw new InvalidOperationException($"Unhandled stage {stage}."),
    };

    /// <summary>
    /// An unauthorized session takes priority over a fresh unlink, so a revoked link shows the
    /// re-link message even right after unlinking.
    /// </summary>
    private static StageView BuildSignedOut(PaletteContext ctx) => new()
    {
        Stage = PaletteStage.SignedOut,
        StatusText = "Not connected to DALTEDOR",
        BodyText = ctx.SessionUnauthorized
            ? "Your DALTEDOR account is no longer linked. Re-link to continue."
            : ctx.WasJustUnlinked
                ? "Account unlinked."
                : "Link your DALTEDOR account to upload from Revit. Linking opens your browser.",
        Primary = new ButtonSpec("Link account", true, ButtonAction.LinkAccount),
    };

    /// <summary>
    /// This stage has no primary button; 'Open browser' sends the same LinkAccount action as the
    /// signed-out primary.
    /// </summary>
    private static StageView BuildLinking(PaletteContext ctx) => new()
    {
        Stage = PaletteStage.Linking,
        StatusText = "Connecting to DALTEDOR…",
        HeaderText = "Finish signing in to DALTEDOR in your browser.",
        SubText = string.IsNullOrEmpty(ctx.LinkingSubText) ? "Waiting for confirmation…" : ctx.LinkingSubText,
        Secondaries = new[] { new ButtonSpec("Cancel", true, ButtonAction.CancelLink), new ButtonSpec("Open browser", true, ButtonAction.LinkAccount) },
    };

    /// <summary>
    /// Picks the primary button. Outside a 3D view it is always 'Switch to 3D view'. For Image it
    /// reads 'Export again' only while an image banner is up. For the 3D scopes it reads 'Update'
    /// when a prior asset is known.
    /// </summary>
    private static StageView BuildReady(PaletteContext ctx)
    {
        bool selectionPresent = ctx.HasSelection;
        // Only the Selected radio depends on a selection; Image and Visible stay available without
        // one.
        bool selectedDisabled = ctx.SelectedRadio == ExportRadioId.Selected && !selectionPresent;
        (string label, ButtonAction action) btn;
        if (!ctx.ActiveViewIs3D)
        {
            btn = ("Switch to 3D view", ButtonAction.SwitchTo3DView);
        }
        else if (ctx.SelectedRadio == ExportRadioId.Image)
        {
            btn.action = ButtonAction.Export;
            btn.label = ctx.BannerShowing && ctx.BannerKind == ExportKind.Image ? "Export again" : "Export";
        }
        else
        {
            btn.action = ButtonAction.Export;
            btn.label = ctx.KnownPriorAsset ? "Update" : "Export";
        }
        // Without a document the button is always disabled. With a document, an empty selection
        // blocks only an Export action. Example: Selected radio, no selection, 2D view gives an
        // enabled 'Switch to 3D view'; the same state in a 3D view gives a disabled 'Export'.
        bool primaryEnabled = ctx.HasDocument && (btn.action != ButtonAction.Export || !selectedDisabled);
        // Hints are checked in order: missing document, then empty Selected scope, then the
        // caller's ReadyHint only when the view isn't 3D. A usable 3D view shows no hint.
        string readyHint = !ctx.HasDocument
            ? "Open a project to use DALTEDOR."
            : selectedDisabled
                ? "Select elements in the 3D window to enable export."
                : !ctx.ActiveViewIs3D
                    ? ctx.ReadyHint
                    : string.Empty;
        // A banner with an empty headline produces no callout, even while BannerShowing is true.
        CalloutSpec? callout = ctx.BannerShowing && !string.IsNullOrEmpty(ctx.BannerHeadline)
            ? new CalloutSpec(ctx.BannerHeadline, ctx.BannerHasWebUrl)
            : null;
        // The disconnect control shows here and in Failure; Replace and the busy stages hide it.
        return LinkedBase(PaletteStage.Ready, ctx, showDisconnect: true) with
        {
            Callout = callout,
            HeaderText = "Choose what to export:",
            HintText = readyHint,
            ShowRadios = true,
            Radios = new[]
            {
                new RadioItem(ExportRadioId.Image, "Image", true),
                new RadioItem(ExportRadioId.Selected, "Selected 3D", selectionPresent),
                new RadioItem(ExportRadioId.Visible, "Visible 3D", true),
            },
            SelectedRadio = ctx.SelectedRadio,
            Primary = new ButtonSpec(btn.label, primaryEnabled, btn.action),
        };
    }

    /// <summary>
    /// Asks whether to replace a prior export, make a new copy or go back. A missing asset name
    /// falls back to a generic sentence.
    /// </summary>
    private static StageView BuildReplace(PaletteContext ctx)
    {
        string lastRel = RelativeTime.FormatRelativeTo(ctx.LastExportSuccessAt, ctx.NowUnixSeconds);
        string name = string.IsNullOrEmpty(ctx.LastAssetName)
            ? "An existing export was found for this project."
            : "Existing export: " + ctx.LastAssetName;
        // An empty relative time drops the whole 'Last update' line rather than showing the prefix
        // alone.
        string detail = string.IsNullOrEmpty(lastRel) ? string.Empty : "Last update " + lastRel;
        return LinkedBase(PaletteStage.Replace, ctx, showDisconnect: false) with
        {
            BodyText = name,
            SubText = detail,
            Secondaries = new[] { new ButtonSpec("Back", true, ButtonAction.ReplaceBack), new ButtonSpec("New copy", true, ButtonAction.ReplaceNewCopy) },
            Primary = new ButtonSpec("Replace existing", true, ButtonAction.ReplaceExisting),
        };
    }

    /// <summary>
    /// Shows progress with no fraction and sets no Primary, unlike Uploading, which shows a
    /// disabled 'Uploading…' button.
    /// </summary>
    private static StageView BuildExporting(PaletteContext ctx) => LinkedBase(PaletteStage.Exporting, ctx, showDisconnect: false) with
    {
        SubText = string.IsNullOrEmpty(ctx.ExportingSubText) ? "Preparing export…" : ctx.ExportingSubText,
        ShowProgress = true,
        ProgressFraction = null,
    };

    /// <summary>
    /// The subtext follows the job's UploadPhase through UploadPhaseCopy. The button is disabled
    /// and carries ButtonAction.None.
    /// </summary>
    private static StageView BuildUploading(PaletteContext ctx) => LinkedBase(PaletteStage.Uploading, ctx, showDisconnect: false) with
    {
        SubText = UploadPhaseCopy(ctx.UploadPhase),
        ShowProgress = true,
        ProgressFraction = null,
        Primary = new ButtonSpec("Uploading…", false, ButtonAction.None),
    };

    private static StageView BuildFailure(PaletteContext ctx) => LinkedBase(PaletteStage.Failure, ctx, showDisconnect: true) with
    {
        HeaderText = "Export failed.",
        BodyText = string.IsNullOrEmpty(ctx.FailureCopy) ? "The export couldn't be completed." : ctx.FailureCopy,
        Secondaries = new[] { new ButtonSpec("Back", true, ButtonAction.CloseFailure) },
        Primary = new ButtonSpec("Try again", true, ButtonAction.TryAgain),
    };

    /// <summary>
    /// A blocked view carries only the notice, marked blocking. The upgrade flag is true exactly
    /// when UpgradeUrl is non-empty.
    /// </summary>
    public static StageView BuildBlocked(VersionVerdict verdict) => new()
    {
        Stage = PaletteStage.Blocked,
        Notice = new NoticeSpec(verdict.Title, verdict.Body, !string.IsNullOrEmpty(verdict.UpgradeUrl), IsBlocking: true),
    };

    /// <summary>
    /// Same fields as the notice in BuildBlocked but with IsBlocking false, returned on its own
    /// rather than inside a stage view.
    /// </summary>
    public static NoticeSpec NoticeFromVerdict(VersionVerdict verdict) =>
        new(verdict.Title, verdict.Body, !string.IsNullOrEmpty(verdict.UpgradeUrl), IsBlocking: false);

    /// <summary>
    /// Shared base for the stages after linking: a connected status plus a 'Last export' line, left
    /// empty when RelativeTime returns an empty string. Replace computes the same relative time
    /// again for its own text.
    /// </summary>
    private static StageView LinkedBase(PaletteStage stage, PaletteContext ctx, bool showDisconnect)
    {
        string rel = RelativeTime.FormatRelativeTo(ctx.LastExportSuccessAt, ctx.NowUnixSeconds);
        return new StageView
        {
            Stage = stage,
            StatusText = "Connected",
            StatusConnected = true,
            ShowDisconnect = showDisconnect,
            LastExportText = string.IsNullOrEmpty(rel) ? string.Empty : "Last export: " + rel,
        };
    }

    /// <summary>
    /// Any phase not listed falls back to the generic 'Uploading…'.
    /// </summary>
    private static string UploadPhaseCopy(UploadPhase phase) => phase switch
    {
        UploadPhase.Queued => "Queued…",
        UploadPhase.BuildingGlb => "Building 3D model…",
        UploadPhase.RequestingUrl => "Requesting upload URL…",
        UploadPhase.SendingBytes => "Sending bytes to DALTEDOR…",
        UploadPhase.Finalizing => "Finalising upload…",
        UploadPhase.AttachingThumbnail => "Attaching thumbnail…",
        UploadPhase.Done => "Done.",
        _ => "Uploading…",
    };

    /// <summary>
    /// Images always get one fixed line. For 3D, an empty name counts as missing, and so does a
    /// version of zero or less. Example: conflict recovered, name 'Tower', version 3 gives "Added
    /// v3 to your existing export of 'Tower'."; without the conflict it gives "Uploaded as 'Tower'
    /// · version 3".
    /// </summary>
    public static string BannerHeadlineFor(ExportKind kind, bool recoveredFromConflict, string assetName, int versionNumber)
    {
        if (kind == ExportKind.Image)
        {
            return "Your image was uploaded to DALTEDOR.";
        }

        bool hasName = !string.IsNullOrEmpty(assetName);
        bool hasVersion = versionNumber > 0;
        // When only one of name and version is known, the conflict wording uses the version and
        // the normal wording below uses the name.
        if (recoveredFromConflict)
        {
            return hasName && hasVersion
                ? $"Added v{versionNumber} to your existing export of '{assetName}'."
                : hasVersion
                    ? $"Added v{versionNumber} to your existing export."
                    : hasName
                        ? $"Added a new version to your existing export of '{assetName}'."
                        : "Added a new version to your existing export.";
        }

        return hasName && hasVersion
            ? $"Uploaded as '{assetName}' · version {versionNumber}"
            : hasName
                ? $"Uploaded as '{assetName}'"
                : hasVersion
                    ? $"Uploaded · version {versionNumber}"
                    : "Uploaded to DALTEDOR.";
    }

    /// <summary>
    /// Unauthorized repeats the signed-out re-link text word for word; any unlisted kind gets a
    /// generic retry message.
    /// </summary>
    public static string FailureCopyFor(UploadFailureKind kind) => kind switch
    {
        UploadFailureKind.BadRequest => "Something about this export looked malformed. Try again.",
        UploadFailureKind.Unauthorized => "Your DALTEDOR account is no longer linked. Re-link to continue.",
        UploadFailureKind.Forbidden => "Your account doesn't have 3D upload permission. Contact support.",
        UploadFailureKind.NotFound => "The asset you were updating was deleted. Export as new to continue.",
        UploadFailureKind.PayloadTooLarge => "This export is larger than 200 MB. Try exporting a smaller scope or lower texture quality.",
        UploadFailureKind.ServerError => "DALTEDOR is temporarily unavailable. Try again in a moment.",
        UploadFailureKind.Network => "Couldn't reach DALTEDOR. Check your connection and try again.",
        UploadFailureKind.BadResponse => "Couldn't read the response from DALTEDOR. Try again.",
        UploadFailureKind.Conflict => "An unexpected conflict occurred. Try again.",
        _ => "Something went wrong. Try again.",
    };
}
