using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Daltedor.Revit.UI;

/// <summary>
/// Code-behind for the dockable palette. The <see cref="PaletteController"/> builds a neutral
/// <see cref="StageView"/>, and <see cref="ApplyStageView"/> paints it. It hosts no workflow
/// logic; every click is forwarded to the controller.
/// </summary>
public partial class PalettePanel : UserControl
{
    private PaletteController? _controller;
    private bool _suppressRadioEvents;

    // Per-button binding table, decided at paint time.
    private ButtonAction _secondary0Action;
    private ButtonAction _secondary1Action;
    private ButtonAction _primaryAction;

    /// <summary>
    /// Merged-dictionary slot the palette swaps when the host theme changes. Slot 1 is always
    /// the colors dictionary.
    /// </summary>
    private const int ColorDictionarySlot = 1;

    /// <summary>
    /// Initializes the panel and wires the export radios. The controller is attached after
    /// construction.
    /// </summary>
    public PalettePanel()
    {
        InitializeComponent();

        RadioImage.Tag = ExportRadioId.Image;
        RadioSelected.Tag = ExportRadioId.Selected;
        RadioVisible.Tag = ExportRadioId.Visible;
        RadioImage.Checked += OnRadioChecked;
        RadioSelected.Checked += OnRadioChecked;
        RadioVisible.Checked += OnRadioChecked;
    }

    /// <summary>
    /// Binds this panel back to its controller so the click handlers can forward user intent.
    /// </summary>
    /// <param name="controller">The controller that owns this panel.</param>
    internal void AttachController(PaletteController controller)
    {
        _controller = controller;
    }

    /// <summary>
    /// Blocks until WPF has rendered everything currently queued on the Dispatcher.
    /// </summary>
    public void FlushRender()
    {
        // Invoke blocks until this empty operation runs at Render priority. Work already queued at
        // that priority or higher runs first, so pending layout and paint finish before this
        // returns.
        Dispatcher.Invoke(static () => { }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Swaps the palette's color dictionary to match the host window's background.
    /// </summary>
    /// <param name="isDark">Whether the host window's background color is dark.</param>
    public void ApplyHostTheme(bool isDark)
    {
        string suffix = isDark ? "Dark" : "Light";
        // Slot 0 is the empty dictionary declared in the XAML, so index 1 is the colors file.
        // Reordering the merged dictionaries there would make this replace the wrong one. For
        // example, isDark true loads PaletteColors.Dark.xaml.
        Resources.MergedDictionaries[ColorDictionarySlot] = new ResourceDictionary
        {
            Source = new Uri(
                $"/Daltedor.Revit;component/UI/Themes/PaletteColors.{suffix}.xaml",
                UriKind.Relative)
        };
    }

    /// <summary>
    /// Paints the whole panel from one <see cref="StageView"/>. Every view is a full repaint.
    /// </summary>
    /// <remarks>
    /// Safe to call from any thread: if the caller is not on this panel's Dispatcher thread,
    /// the whole call is re-posted onto the UI thread.
    /// </remarks>
    /// <param name="view">The full description of the current palette state.</param>
    public void ApplyStageView(StageView view)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Synchronous re-post: the caller waits until the paint has finished. The re-entered
            // call passes CheckAccess and paints directly.
            Dispatcher.Invoke(() => ApplyStageView(view));
            return;
        }

        // The early return leaves the stored footer actions from the previous paint. The footer is
        // collapsed, so those buttons can't be clicked until a non-blocking view repaints them.
        if (view.Notice is { IsBlocking: true } blockingNotice)
        {
            // Full-body notice: everything else collapses, including the header and the footer.
            HeaderPanel.Visibility = Visibility.Collapsed;
            FooterPanel.Visibility = Visibility.Collapsed;
            ResultCallout.Visibility = Visibility.Collapsed;
            // LastExportLine sits inside HeaderPanel, so collapsing the header hides it too.
            // NoticeBox is not listed because ApplyNotice shows it below.
            Collapse(HeaderTextBlock, SubTextBlock, BodyTextBlock, HintTextBlock, RadioPanel);
            ProgressPanel.Visibility = Visibility.Collapsed;
            // Stops the indeterminate animation while the bar is hidden. ApplyProgress does the
            // same on its hidden path.
            ProgressBarControl.IsIndeterminate = false;

            ApplyNotice(view.Notice);
            return;
        }

        ApplyHeader(view);
        ApplyNotice(view.Notice);
        ApplyCallout(view.Callout);
        ApplyTextSlot(HeaderTextBlock, view.HeaderText);
        ApplyTextSlot(SubTextBlock, view.SubText);
        ApplyTextSlot(BodyTextBlock, view.BodyText);
        ApplyTextSlot(HintTextBlock, view.HintText);
        ApplyRadios(view);
        ApplyProgress(view);
        ApplyFooter(view);
    }

    private void ApplyHeader(StageView view)
    {
        // The header panel itself always stays visible. Only its status-dependent children
        // (the connection dot, the Disconnect button) hide or show. LastExportLine uses the
        // empty-string collapse convention.
        HeaderPanel.Visibility = Visibility.Visible;

        StatusLabel.Text = view.StatusText;
        StatusDot.Visibility = view.StatusConnected ? Visibility.Visible : Visibility.Collapsed;
        DisconnectButton.Visibility = view.ShowDisconnect ? Visibility.Visible : Visibility.Collapsed;
        ApplyTextSlot(LastExportLine, view.LastExportText);
    }

    private void ApplyNotice(NoticeSpec? notice)
    {
        if (notice is null)
        {
            NoticeBox.Visibility = Visibility.Collapsed;
            return;
        }

        NoticeBox.Visibility = Visibility.Visible;
        ApplyTextSlot(NoticeTitle, notice.Title);
        ApplyTextSlot(NoticeBody, notice.Body);
        NoticeUpgradeButton.Visibility = notice.ShowUpgrade ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyCallout(CalloutSpec? callout)
    {
        if (callout is null)
        {
            ResultCallout.Visibility = Visibility.Collapsed;
            return;
        }

        ResultCallout.Visibility = Visibility.Visible;
        CalloutHeadline.Text = callout.Headline;
        CalloutOpenButton.Visibility = callout.ShowOpenInDaltedor ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void ApplyTextSlot(TextBlock block, string? text)
    {
        block.Text = text;
        // Both null and "" collapse the block. Whitespace-only text stays visible.
        block.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ApplyRadios(StageView view)
    {
        RadioPanel.Visibility = view.ShowRadios ? Visibility.Visible : Visibility.Collapsed;
        // While hidden, the radios keep their last checked state and raise no events.
        if (!view.ShowRadios)
        {
            return;
        }

        // Setting IsChecked raises Checked synchronously. The flag stops this paint from being
        // reported to the controller as a user choice. The finally clears it even if painting
        // throws, so later real clicks are not swallowed.
        _suppressRadioEvents = true;
        try
        {
            ApplyRadio(RadioImage, ExportRadioId.Image, view);
            ApplyRadio(RadioSelected, ExportRadioId.Selected, view);
            ApplyRadio(RadioVisible, ExportRadioId.Visible, view);
        }
        finally
        {
            _suppressRadioEvents = false;
        }
    }

    private static void ApplyRadio(RadioButton button, ExportRadioId id, StageView view)
    {
        RadioItem? found = null;
        // The first item with a matching id wins, and duplicates are ignored. An id absent from
        // view.Radios hides that button.
        for (int i = 0; i < view.Radios.Count; i++)
        {
            if (view.Radios[i].Id == id)
            {
                found = view.Radios[i];
                break;
            }
        }

        if (found is null)
        {
            button.Visibility = Visibility.Collapsed;
            return;
        }

        button.Visibility = Visibility.Visible;
        button.Content = found.Label;
        button.IsEnabled = found.Enabled;
        // The three radios share a parent and no GroupName, so checking one unchecks the others.
        // If SelectedRadio matches none of them, all are unchecked.
        button.IsChecked = view.SelectedRadio == id;
    }

    private void ApplyProgress(StageView view)
    {
        ProgressPanel.Visibility = view.ShowProgress ? Visibility.Visible : Visibility.Collapsed;
        if (!view.ShowProgress)
        {
            ProgressBarControl.IsIndeterminate = false;
            return;
        }

        // The fraction is expected in 0..1 and scaled to 0..100. For example, 0.375 gives 37.5,
        // 1.2 clamps to 100 and -0.1 to 0.
        if (view.ProgressFraction is double fraction)
        {
            ProgressBarControl.IsIndeterminate = false;
            ProgressBarControl.Minimum = 0;
            ProgressBarControl.Maximum = 100;
            ProgressBarControl.Value = Math.Clamp(fraction * 100.0, 0, 100);
        }
        else
        {
            // A null fraction means no measurable progress, so the bar animates.
            ProgressBarControl.IsIndeterminate = true;
        }
    }

    private void ApplyFooter(StageView view)
    {
        IReadOnlyList<ButtonSpec> secondaries = view.Secondaries;
        bool hasPrimary = view.Primary is not null;
        bool hasSecondaries = secondaries.Count > 0;

        // The whole footer, separator included, disappears when there is no button to show.
        FooterPanel.Visibility = hasPrimary || hasSecondaries ? Visibility.Visible : Visibility.Collapsed;
        SecondaryRow.Visibility = hasSecondaries ? Visibility.Visible : Visibility.Collapsed;

        // Only the first two secondaries are shown, and any more are ignored. Each action is
        // stored at paint time so a click forwards what the button currently displays. Hidden
        // buttons get ButtonAction.None.
        ApplyButton(Secondary0, secondaries.Count > 0 ? secondaries[0] : null, out _secondary0Action);
        ApplyButton(Secondary1, secondaries.Count > 1 ? secondaries[1] : null, out _secondary1Action);
        ApplyButton(PrimaryButton, view.Primary, out _primaryAction);
    }

    private static void ApplyButton(Button button, ButtonSpec? spec, out ButtonAction action)
    {
        if (spec is null)
        {
            button.Visibility = Visibility.Collapsed;
            action = ButtonAction.None;
            return;
        }

        button.Visibility = Visibility.Visible;
        button.Content = spec.Label;
        button.IsEnabled = spec.Enabled;
        action = spec.Action;
    }

    private static void Collapse(params UIElement[] elements)
    {
        foreach (UIElement element in elements)
        {
            element.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Before AttachController runs, _controller is null and clicks are dropped.
    /// </summary>
    private void OnPrimaryClick(object sender, RoutedEventArgs e) => _controller?.OnButtonClicked(_primaryAction);
    private void OnSecondary0Click(object sender, RoutedEventArgs e) => _controller?.OnButtonClicked(_secondary0Action);
    private void OnSecondary1Click(object sender, RoutedEventArgs e) => _controller?.OnButtonClicked(_secondary1Action);
    private void OnDisconnectClick(object sender, RoutedEventArgs e) => _controller?.OnButtonClicked(ButtonAction.Unlink);
    private void OnUpgradeClick(object sender, RoutedEventArgs e) => _controller?.OnButtonClicked(ButtonAction.Upgrade);
    private void OnCalloutOpenClick(object sender, RoutedEventArgs e) => _controller?.OnButtonClicked(ButtonAction.OpenInDaltedor);

    /// <summary>
    /// Only Checked is handled, so each selection reaches the controller once, not again as its
    /// sibling's Unchecked.
    /// </summary>
    private void OnRadioChecked(object sender, RoutedEventArgs e)
    {
        if (_suppressRadioEvents)
        {
            return;
        }

        if (sender is RadioButton button && button.Tag is ExportRadioId id)
        {
            _controller?.OnRadioChanged(id);
        }
    }
}

/// <summary>
/// A footer action as the panel displays it: the label, whether it is enabled, and the action
/// forwarded to the controller on click.
/// </summary>
public sealed record ButtonSpec(string Label, bool Enabled, ButtonAction Action);

/// <summary>
/// A notice: the panel does not decide the copy, only where it goes. A blocking notice
/// replaces the whole panel body.
/// </summary>
public sealed record NoticeSpec(string Title, string Body, bool ShowUpgrade, bool IsBlocking);

public sealed record RadioItem(ExportRadioId Id, string Label, bool Enabled);

public sealed record CalloutSpec(string Headline, bool ShowOpenInDaltedor);
