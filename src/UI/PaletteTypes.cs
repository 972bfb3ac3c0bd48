/*
 * Enums shared by the palette UI for its stage, export choice, version gate, pending action,
 * button actions and upload phases. Every member has an explicit number, so its value stays fixed
 * if members are reordered.
 */
namespace Daltedor.Revit.UI;

public enum PaletteStage
{
    SignedOut = 0,
    Linking = 1,
    Ready = 2,
    Replace = 3,
    Exporting = 4,
    Uploading = 5,
    Failure = 6,
    Blocked = 7,
}

/// <summary>
/// This enum puts the image choice and the two model scopes into one set of values, separate from
/// ExportScope and ExportKind.
/// </summary>
public enum ExportRadioId
{
    Image = 0,
    Selected = 1,
    Visible = 2,
}

public enum VersionGate
{
    Ok = 0,
    Outdated = 1,
    Blocked = 2,
}

public enum PendingAction
{
    None = 0,
    StartExport = 1,
}

public enum ButtonAction
{
    None = 0,
    LinkAccount = 1,
    Unlink = 2,
    CancelLink = 3,
    Export = 4,
    SwitchTo3DView = 5,
    OpenInDaltedor = 6,
    Upgrade = 7,
    CloseFailure = 8,
    TryAgain = 9,
    ReplaceBack = 10,
    ReplaceNewCopy = 11,
    ReplaceExisting = 12,
}

public enum UploadPhase
{
    Queued = 0,
    BuildingGlb = 1,
    RequestingUrl = 2,
    SendingBytes = 3,
    Finalizing = 4,
    AttachingThumbnail = 5,
    Done = 6,
}
