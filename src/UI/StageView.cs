using System.Collections.Generic;
using Microsoft.Win32;

namespace Daltedor.Revit.UI;

/// <summary>
/// Everything the shell needs to paint one stage: the palette-screen throbber and status row
/// (the only stage-dependent part of that screen), the stage's hero notice, its mini-callout,
/// and its Onboarding body copy. Built by the per-stage presenters and consumed only by the
/// minimal state-rendering shell (see <c>ADR 038</c>): blank onboarding, palette, error
/// (<c>ADR 047</c>), each its own fixed surface. The status row is shared by the connected and
/// error surfaces. The premium typography/taglines/primary buttons are deliberately NOT here.
/// </summary>
/// <param name="Stage">Which stage this view describes.</param>
/// <param name="StatusText">Status-row text on the palette screen - the console account + export state for the palette stage, the system account for onboarding, the failure copy on the section-3 error page.</param>
/// <param name="StatusConnected">True when the status pill shows green (console session valid); false shows amber (any other state). Onboarding bears no connection status - the pill is hidden there (the body owns its connect copy) - so this flag is read only by the palette/error surfaces (<c>ADR 038</c>).</param>
/// <param name="ShowDisconnect">True when a 'Disconnect this computer' button belongs on the palette screen (connected, not yet past sign-in).</param>
/// <param name="LastExportText">'Last export' readout - always visible on the palette surface (connected and error), placeholder at rest (<c>ADR 038</c>).</param>
/// <param name="Notice">Hero notice, or null when this stage carries none.</param>
/// <param name="Callout">Mini-callout (carries the Daltedor favicon), or null.</param>
/// <param name="HeaderText">Onboarding body's 34px header line (ideate).</param>
/// <param name="SubText">Onboarding body's 16px subtext line below the header.</param>
/// <param name="BodyText">Onboarding body's 17px lead line below the subtext (logged-in workflow lead).</param>
/// <param name="HintText">Onboarding body's 15px workflow-hint paragraph (ideate).</param>
/// <param name="ShowRadios">True when the formats radio block belongs on the palette surface (connected + <see cref="Onboarding"/>; <c>ADR 044</c>). False on the error page.</param>
/// <param name="Radios">The enabled radio rows, in spec order (<see cref="Radios.RadioSpecs"/>) - host/consumer filtering is <c>CustomUi.StageViewFor</c>'s job.</param>
/// <param name="SelectedRadio">The checked radio (<see cref="ExportRadioId"/>); null when none is checked - the resting state, no default selection (<c>ADR 044</c>).</param>
/// <param name="ShowProgress">True when the in-flight export progress bar belongs on the palette surface (connected; a mid-run snapshot, which also shows on an inert palette - <c>ADR 044</c> sub-step C).</param>
/// <param name="ProgressFraction">Determinate export progress 0-1, or null for the indefinite shimmer bar (<c>cat</c> archive entries, which never report a total - <c>ADR 044</c>); only meaningful when <see cref="ShowProgress"/> is true.</param>
/// <param name="Secondaries">The section-3 error page's secondary action buttons, in order - 'Take me home' (Web App), 'Clear error' always, and 'Download Revit Plugin' when <see cref="VersionGate.EndOfLife"/> (<c>ADR 047</c>); empty on every other stage (their action buttons live on the palette/extension status row)</param>
/// <param name="Primary">The error page's primary action - 'Check again'; null for every other stage (the palette/onboarding surfaces carry their actions on the status row). When <see cref="ProgressFraction"/> is non-null and positive a small ring progress appears to its left (the preparing moment - <c>ADR 049</c>).</param>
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
    /// Defaults to false, so a view that never sets it shows the amber pill.
    /// </summary>
    public bool StatusConnected { get; init; }
    public bool ShowDisconnect { get; init; }
    public string LastExportText { get; init; } = string.Empty;
    public NoticeSpec? Notice { get; init; }
    public CalloutSpec? Callout { get; init; }
    // Onboarding body copy (Onboarding only). Per-stage; absent on the palette/error surfaces.
    public string HeaderText { get; init; } = string.Empty;
    public string SubText { get; init; } = string.Empty;
    public string BodyText { get; init; } = string.Empty;
    public string HintText { get; init; } = string.Empty;
    // Formats radios (connected palette + Onboarding palette, ADR 044). Empty Radios means no block is rendered.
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
    // Progress sub-state (connected palette, ADR 044 sub-step C). Rendered as an inert snapshot when input is unavailable.
    public bool ShowProgress { get; init; }
    /// <summary>
    /// Null and 0 mean different things here. Null gives the indefinite shimmer bar. 0 gives a
    /// determinate bar at its start, but no ring beside Primary, because the ring needs a positive
    /// value; 0.25 fills a quarter.
    /// </summary>
    public double? ProgressFraction { get; init; }
    // Error page (section 3, ADR 047) - the only shell-bound surface that uses these.
    public IReadOnlyList<ButtonSpec> Secondaries { get; init; } = System.Array.Empty<ButtonSpec>();
    /// <summary>
    /// Null on every stage but the error page, so the shell can use its presence to decide whether
    /// to draw the button.
    /// </summary>
    public ButtonSpec? Primary { get; init; }
}
