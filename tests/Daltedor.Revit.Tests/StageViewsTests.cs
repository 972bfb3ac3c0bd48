/*
 * Pins down the palette's view model: StageViews.DefaultStageView turns a PaletteStage plus a
 * PaletteContext into labels, buttons, radios, hints and callouts. The helper methods build
 * failure copy, version notices and banner headlines. Ready3d is the baseline context in which
 * every Ready condition holds. Each case derives a variant with a with-expression that changes one
 * or two inputs, so a failing assertion points at those inputs.
 */
using Daltedor.Revit.Services;
using Daltedor.Revit.UI;

namespace Daltedor.Revit.Tests;

public class StageViewsTests
{
    /// <summary>
    /// Linked key, open document, a 3D active view, a selection and the Visible radio: with all of
    /// these, Export is enabled.
    /// </summary>
    private static readonly PaletteContext Ready3d = new()
    {
        HasApiKey = true,
        HasDocument = true,
        ActiveViewIs3D = true,
        HasSelection = true,
        SelectedRadio = ExportRadioId.Visible,
    };

    [Fact]
    public void EachStageGetsItsView()
    {
        Assert.Equal(ButtonAction.LinkAccount, StageViews.DefaultStageView(PaletteStage.SignedOut, new()).Primary!.Action);
        var linking = StageViews.DefaultStageView(PaletteStage.Linking, new());
        Assert.Equal("Waiting for confirmation…", linking.SubText);
        // Linking offers cancel first and then a fresh link attempt, in that order.
        Assert.Equal(new[] { ButtonAction.CancelLink, ButtonAction.LinkAccount }, linking.Secondaries.Select(b => b.Action));
        var ready = StageViews.DefaultStageView(PaletteStage.Ready, Ready3d);
        Assert.Equal(new ButtonSpec("Export", true, ButtonAction.Export), ready.Primary);
        Assert.True(ready.ShowDisconnect && ready.ShowRadios);
        Assert.Equal("Sending bytes to DALTEDOR…", StageViews.DefaultStageView(PaletteStage.Uploading, Ready3d with { UploadPhase = UploadPhase.SendingBytes }).SubText);
        // While uploading, the primary button is still present but disabled.
        Assert.False(StageViews.DefaultStageView(PaletteStage.Uploading, Ready3d).Primary!.Enabled);
        Assert.Equal("Preparing export…", StageViews.DefaultStageView(PaletteStage.Exporting, Ready3d).SubText);
        // Failure body text comes from the context's FailureCopy, built here by FailureCopyFor,
        // and not from the stage alone.
        var failure = StageViews.DefaultStageView(PaletteStage.Failure, Ready3d with { FailureCopy = StageViews.FailureCopyFor(UploadFailureKind.Network) });
        Assert.Equal("Couldn't reach DALTEDOR. Check your connection and try again.", failure.BodyText);
        Assert.Equal(ButtonAction.TryAgain, failure.Primary!.Action);
    }

    [Fact]
    public void SignedOutCopyPrefersTheLostSessionOverTheUnlink()
    {
        // When both flags are set, the unauthorized-session message takes precedence over the
        // plain unlink notice.
        Assert.Equal("Account unlinked.", StageViews.DefaultStageView(PaletteStage.SignedOut, new() { WasJustUnlinked = true }).BodyText);
        Assert.Equal(
            "Your DALTEDOR account is no longer linked. Re-link to continue.",
            StageViews.DefaultStageView(PaletteStage.SignedOut, new() { WasJustUnlinked = true, SessionUnauthorized = true }).BodyText);
    }

    [Fact]
    public void ReadyButtonAndHintFollowViewRadioAndSelection()
    {
        // Outside a 3D view the primary action becomes switching views, and the context's
        // ReadyHint passes straight through as the hint.
        var outside3d = StageViews.DefaultStageView(PaletteStage.Ready, Ready3d with { ActiveViewIs3D = false, ReadyHint = "No 3D view found." });
        Assert.Equal(new ButtonSpec("Switch to 3D view", true, ButtonAction.SwitchTo3DView), outside3d.Primary);
        Assert.Equal("No 3D view found.", outside3d.HintText);

        // With the Selected radio chosen but nothing selected, both the Export button and the
        // Selected radio itself are disabled.
        var noSelection = StageViews.DefaultStageView(PaletteStage.Ready, Ready3d with { SelectedRadio = ExportRadioId.Selected, HasSelection = false });
        Assert.False(noSelection.Primary!.Enabled);
        Assert.Equal("Select elements in the 3D window to enable export.", noSelection.HintText);
        Assert.False(noSelection.Radios.Single(r => r.Id == ExportRadioId.Selected).Enabled);

        var noDocument = StageViews.DefaultStageView(PaletteStage.Ready, Ready3d with { HasDocument = false });
        Assert.False(noDocument.Primary!.Enabled);
        Assert.Equal("Open a project to use DALTEDOR.", noDocument.HintText);

        // KnownPriorAsset relabels the button to Update. A showing image banner with a web URL
        // relabels it to Export again and turns the headline into a callout, which vanishes when
        // the headline is empty.
        Assert.Equal("Update", StageViews.DefaultStageView(PaletteStage.Ready, Ready3d with { KnownPriorAsset = true }).Primary!.Label);
        var imageAgain = Ready3d with { SelectedRadio = ExportRadioId.Image, BannerShowing = true, BannerKind = ExportKind.Image, BannerHeadline = "Done", BannerHasWebUrl = true };
        var view = StageViews.DefaultStageView(PaletteStage.Ready, imageAgain);
        Assert.Equal("Export again", view.Primary!.Label);
        Assert.Equal(new CalloutSpec("Done", true), view.Callout);
        Assert.Null(StageViews.DefaultStageView(PaletteStage.Ready, imageAgain with { BannerHeadline = "" }).Callout);
    }

    [Fact]
    public void LastExportLineShowsOnlyWithATime()
    {
        Assert.Equal(string.Empty, StageViews.DefaultStageView(PaletteStage.Ready, Ready3d).LastExportText);
        // From 1,000 to 1,000 + 10,800 seconds is exactly 3 hours; with no LastExportSuccessAt
        // set, the line above stays empty.
        var ctx = Ready3d with { LastExportSuccessAt = 1_000, NowUnixSeconds = 1_000 + 3 * 3_600 };
        Assert.Equal("Last export: 3 hours ago", StageViews.DefaultStageView(PaletteStage.Ready, ctx).LastExportText);
        // Thirty seconds after the last success is reported as just now.
        var replace = StageViews.DefaultStageView(PaletteStage.Replace, ctx with { LastAssetName = "Tower", NowUnixSeconds = 1_030 });
        Assert.Equal(("Existing export: Tower", "Last update just now"), (replace.BodyText, replace.SubText));
    }

    [Fact]
    public void VersionVerdictNotices()
    {
        // A blocked verdict with an upgrade URL gives a notice whose two flags are both true; with
        // the URL emptied, both are false.
        var verdict = new VersionVerdict(VersionGate.Blocked, "Update needed", "This version is blocked.", "https://example.test/up");
        Assert.Equal(new NoticeSpec("Update needed", "This version is blocked.", true, true), StageViews.BuildBlocked(verdict).Notice);
        Assert.Equal(new NoticeSpec("Update needed", "This version is blocked.", false, false), StageViews.NoticeFromVerdict(verdict with { UpgradeUrl = "" }));
    }

    /// <summary>
    /// A version of 0 drops the version suffix, and a recovered export with an empty name falls
    /// back to generic wording.
    /// </summary>
    [Theory]
    [InlineData(ExportKind.Image, false, "Tower", 3, "Your image was uploaded to DALTEDOR.")]
    [InlineData(ExportKind.Model3d, false, "Tower", 3, "Uploaded as 'Tower' · version 3")]
    [InlineData(ExportKind.Model3d, false, "Tower", 0, "Uploaded as 'Tower'")]
    [InlineData(ExportKind.Model3d, true, "Tower", 2, "Added v2 to your existing export of 'Tower'.")]
    [InlineData(ExportKind.Model3d, true, "", 0, "Added a new version to your existing export.")]
    public void BannerHeadlines(ExportKind kind, bool recovered, string name, int version, string expected) =>
        Assert.Equal(expected, StageViews.BannerHeadlineFor(kind, recovered, name, version));
}
