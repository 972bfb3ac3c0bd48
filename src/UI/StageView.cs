using System.Collections.Generic;

namespace Daltedor.Revit.UI;

/// <summary>
/// Everything the panel needs to paint one stage: the status row, the stage's notice, its
/// callout, its body copy, the export radios, the progress bar and the footer buttons. Built by
/// <see cref="StageViews"/> and painted by <see cref="PalettePanel.ApplyStageView"/>.
/// </summary>
/// <param name="Stage">Which stage this view describes.</param>
/// <param name="StatusText">Status-row text: the connection state.</param>
/// <param name="StatusConnected">True when the status dot shows (a linked stage); false hides it.</param>
/// <param name="ShowDisconnect">True when the Disconnect button belongs in the status row.</param>
/// <param name="LastExportText">'Last export' line under the status row; empty when there is no export time.</param>
/// <param name="Notice">Version notice, or null when this stage carries none.</param>
/// <param name="Callout">Result callout with Open in Daltedor, or null.</param>
/// <param name="HeaderText">Body header line.</param>
/// <param name="SubText">Subtext line below the header.</param>
/// <param name="BodyText">Lead line below the subtext.</param>
/// <param name="HintText">Hint paragraph at the foot of the body.</param>
/// <param name="ShowRadios">True when the export radios belong on the panel.</param>
/// <param name="Radios">The radio rows, in order; a radio not listed is hidden.</param>
/// <param name="SelectedRadio">The checked radio (<see cref="ExportRadioId"/>); null when none is checked.</param>
/// <param name="ShowProgress">True when the export progress bar shows.</param>
/// <param name="ProgressFraction">Determinate export progress 0-1, or null for the indeterminate bar; only meaningful when <see cref="ShowProgress"/> is true.</param>
/// <param name="Secondaries">The footer's secondary buttons, in order; the panel shows the first two.</param>
/// <param name="Primary">The footer's primary button, or null.</param>
public sealed record StageView
{
    /// <summary>
    /// Stage is required, so an object initializer that leaves it out does not compile. Every other
    /// property has a usable default.
    /// </summary>
    public required PaletteStage Stage { get; init; }
    /// <summary>
    /// Text properties default to empty rather than null, so a presenter that skips one yields
    /// blank copy.
    /// </summary>
    public string StatusText { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to false, so a view that never sets it hides the status dot.
    /// </summary>
    public bool StatusConnected { get; init; }
    public bool ShowDisconnect { get; init; }
    public string LastExportText { get; init; } = string.Empty;
    public NoticeSpec? Notice { get; init; }
    public CalloutSpec? Callout { get; init; }
    // Body copy, per stage.
    public string HeaderText { get; init; } = string.Empty;
    public string SubText { get; init; } = string.Empty;
    public string BodyText { get; init; } = string.Empty;
    public string HintText { get; init; } = string.Empty;
    // Export radios (Ready). Empty Radios means no radio is shown.
    public bool ShowRadios { get; init; }
    /// <summary>
    /// Record equality compares list properties by reference. Two views with equal rows in
    /// different list instances are not equal, and a `with` copy shares the same list as its
    /// source.
    /// </summary>
    public IReadOnlyList<RadioItem> Radios { get; init; } = System.Array.Empty<RadioItem>();
    /// <summary>
    /// Nullable so that "nothing checked" differs from the enum's zero value. Leaving this unset
    /// gives the no-default resting state.
    /// </summary>
    public ExportRadioId? SelectedRadio { get; init; }
    // Progress bar (Exporting and Uploading).
    public bool ShowProgress { get; init; }
    /// <summary>
    /// Null and 0 mean different things here. Null gives the indeterminate bar. 0 gives a
    /// determinate bar at its start; 0.25 fills a quarter.
    /// </summary>
    public double? ProgressFraction { get; init; }
    // Footer buttons.
    public IReadOnlyList<ButtonSpec> Secondaries { get; init; } = System.Array.Empty<ButtonSpec>();
    /// <summary>
    /// Null on the stages without a primary button, so the panel can use its presence to decide
    /// whether to draw the button.
    /// </summary>
    public ButtonSpec? Primary { get; init; }
}
