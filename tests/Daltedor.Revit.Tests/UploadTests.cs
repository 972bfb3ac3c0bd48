/*
 * Drives the upload path against a local server that ServerFixture starts with latest version
 * 1.2.0 and minimum 1.1.0. A key becomes linked when the login page is opened with it, and image
 * and model jobs then run through UploadPipeline. The fixture is shared by the whole class, so
 * server state persists between tests, which is why each test links its own fresh key. One test
 * stops and restarts the server and must restore it even when its assertions fail.
 */
using System.Net.Http;
using Daltedor.Revit.Services;
using Daltedor.Revit.Services.GlbExport;
using Daltedor.Revit.UI;
using Daltedor.Server;
using Microsoft.AspNetCore.Builder;

namespace Daltedor.Revit.Tests;

/// <summary>
/// The stand-in server at Constants.AppUrl, the free port that TestData picked.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Set by InitializeAsync; DisposeAsync assumes InitializeAsync has already run.
    /// </summary>
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        // These version flags set the gate the version theory expects: 1.2.0 is ok, 1.1.9 is
        // outdated and anything below 1.1.0 is blocked.
        _app = DaltedorServer.Build(["--urls", Constants.AppUrl, "--latest", "1.2.0", "--minimum", "1.1.0"]);
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _app!.StopAsync();
        await _app.DisposeAsync();
    }
}

public class UploadTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private const string Png = "data:image/png;base64,iVBORw0KGgo=";
    private const string Hash = "5f1c0e";
    /// <summary>
    /// One shared client plays the browser that opens sign-in and result pages.
    /// </summary>
    private static readonly HttpClient Browser = new();

    private static async Task<string> LinkedKeyAsync()
    {
        var key = Guid.NewGuid().ToString("N");
        // Opening the login URL with the key as eid is what links it; the response body is
        // ignored.
        await Browser.GetStringAsync($"{Constants.AppUrl}{Constants.Endpoints.Login}?eid={key}");
        return key;
    }

    /// <summary>
    /// A minimal model job with a fixed identity, so repeated jobs for one key target the same
    /// asset; without a glb argument the payload is a short text byte array.
    /// </summary>
    private static UploadJob ModelJob(string key, byte[]? glb = null) => new()
    {
        Kind = ExportKind.Model3d,
        ApiKey = key,
        DisplayNameFallback = "Tower",
        Identity = new ModelIdentityResult(Hash, "Tower.rvt"),
        GlbBytes = glb ?? "glTF model"u8.ToArray(),
        ThumbnailDataUrl = Png,
    };

    /// <summary>
    /// Runs the job as the controller does, off the calling thread, and reads the result it completed with.
    /// </summary>
    private static async Task<UploadResult> RunAsync(UploadJob job)
    {
        await Task.Run(() => UploadPipeline.RunAsync(job));
        Assert.True(job.Done);
        return job.Result!;
    }

    [Fact]
    public async Task NewKeyIsLinkedOnceItsSignInPageIsOpened()
    {
        var key = Guid.NewGuid().ToString("N");
        Assert.Equal("unlinked", (await ModelUpload.AddonStatusAsync(key, "1.2.0", "2025", default)).Linkage);
        await Browser.GetStringAsync($"{Constants.AppUrl}{Constants.Endpoints.Login}?eid={key}");
        Assert.Equal("linked", (await ModelUpload.AddonStatusAsync(key, "1.2.0", "2025", default)).Linkage);
    }

    [Theory]
    [InlineData("1.2.0", "ok")]
    [InlineData("1.1.9", "outdated")]
    [InlineData("1.0.0", "blocked")]
    public async Task AddinVersionIsGatedByTheLatestAndMinimum(string version, string expected)
    {
        // A null key still returns a status; the assertion ties any status other than ok to a
        // message carrying both a title and an upgrade URL.
        var status = await ModelUpload.AddonStatusAsync(null, version, "2025", default);
        Assert.Equal(expected, status.Status);
        Assert.Equal(expected != "ok", !string.IsNullOrEmpty(status.Message?.Title) && !string.IsNullOrEmpty(status.Message.UpgradeUrl));
    }

    [Fact]
    public async Task ImageJobEndsWithAWebUrlThatOpens()
    {
        // As the controller builds it: the active 3D view captured by Revit's image export.
        var (doc, view, _) = GlbExportTests.House(GlbExportTests.TextureFile());
        var image = ImageCaptureService.CaptureViewAsBase64(doc, view);
        var job = new UploadJob { Kind = ExportKind.Image, ApiKey = await LinkedKeyAsync(), DisplayNameFallback = doc.Title, ImageBase64 = image };
        var result = await RunAsync(job);
        Assert.True(result.Success, result.FailureMessage);
        // The result page must embed the exact data URL that was uploaded.
        Assert.Contains(image, await Browser.GetStringAsync(result.WebUrl));
    }

    [Fact]
    public async Task ModelJobRunsEachPhaseAndASecondExportBecomesVersion2()
    {
        // As the controller builds it: the GLB of the visible elements, the model's identity and a thumbnail.
        var (doc, view, _) = GlbExportTests.House(GlbExportTests.TextureFile());
        // A saved path gives the document an identity, so the second export is matched to the
        // first one's asset.
        doc.PathName = @"C:\Projects\Tower.rvt";
        var request = new GlbExportRequest { Document = doc, Scope = ExportScope.Visible, SourceView = view, WebpQuality = 85 };
        UploadJob Export(string key) => new()
        {
            Kind = ExportKind.Model3d,
            ApiKey = key,
            DisplayNameFallback = doc.Title,
            Identity = ModelIdentity.ComputeForCurrentProject(doc),
            ThumbnailDataUrl = ImageCaptureService.CaptureViewAsBase64(doc, view),
            GlbBytes = GlbExportService.Build(request, new Progress<ExportProgress>(), default),
        };
        var key = await LinkedKeyAsync();
        var job = Export(key);
        var phases = new List<UploadPhase>();
        // Only the first job gets the callback, so the list records the phase sequence of a single
        // run.
        job.OnPhaseChanged = () => phases.Add(job.Phase);

        var first = await RunAsync(job);
        var second = await RunAsync(Export(key));

        Assert.Equal(
            [UploadPhase.RequestingUrl, UploadPhase.SendingBytes, UploadPhase.Finalizing, UploadPhase.AttachingThumbnail, UploadPhase.Done],
            phases);
        Assert.True(first.Success, first.FailureMessage);
        Assert.Equal((first.AssetId, doc.Title, 1), (job.Result!.AssetId, first.AssetName, first.VersionNumber));
        // The second run is a plain version bump, not a recovery from a conflict.
        Assert.Equal((first.AssetId, 2, false), (second.AssetId, second.VersionNumber, second.RecoveredFromConflict));
        Assert.Contains("Version 2", await Browser.GetStringAsync(second.WebUrl));
    }

    [Fact]
    public async Task FailuresMapToTheirKinds()
    {
        var key = await LinkedKeyAsync();
        var update = ModelJob(key);
        // An asset id the server does not know makes the update fail as NotFound.
        update.ExistingAssetId = "deleted";

        Assert.Equal(UploadFailureKind.Unauthorized, (await RunAsync(ModelJob("never-linked"))).FailureKind);
        Assert.Equal(UploadFailureKind.NotFound, (await RunAsync(update)).FailureKind);
        // One byte over Max3dFileSizeBytes must be refused both through the pipeline and when an
        // upload URL is requested directly, the latter reporting HTTP 413.
        Assert.Equal(UploadFailureKind.PayloadTooLarge, (await RunAsync(ModelJob(key, new byte[Constants.Max3dFileSizeBytes + 1]))).FailureKind);
        var tooLarge = await ModelUpload.RequestUploadUrlAsync(key, null, "Tower", new(Hash, "Tower.rvt"), Constants.Max3dFileSizeBytes + 1, default);
        Assert.Equal((UploadFailureKind.PayloadTooLarge, 413), (tooLarge.FailureKind, tooLarge.StatusCode));
    }

    [Fact]
    public async Task StoppedServerIsANetworkFailure()
    {
        var key = await LinkedKeyAsync();
        // Disposing the fixture stops the server for this test only; the finally block starts it
        // again for the rest of the class.
        await server.DisposeAsync();
        try
        {
            Assert.Equal(UploadFailureKind.Network, (await RunAsync(ModelJob(key))).FailureKind);
            // The pipeline reports the outage as a Network failure, while a direct status call
            // lets the HttpRequestException escape.
            await Assert.ThrowsAsync<HttpRequestException>(() => ModelUpload.AddonStatusAsync(key, "1.2.0", "2025", default));
        }
        finally
        {
            await server.InitializeAsync();
        }
    }

    [Fact]
    public async Task ConflictWithAnExportThatLandedMeanwhileAddsAVersionToIt()
    {
        var key = await LinkedKeyAsync();
        var job = ModelJob(key);
        UploadResult? other = null;
        // Another export of the same model lands between this job's lookup and its upload URL.
        job.OnPhaseChanged = () =>
        {
            // Fires once, when this job enters RequestingUrl; the nested export blocks here until
            // it finishes, so its asset exists before this job's upload URL is requested.
            if (job.Phase == UploadPhase.RequestingUrl && other is null)
            {
                other = RunAsync(ModelJob(key)).GetAwaiter().GetResult();
            }
        };

        var result = await RunAsync(job);

        Assert.True(result.RecoveredFromConflict);
        // The job must join the other export's asset as version 2 rather than create a second
        // asset.
        Assert.Equal((other!.AssetId, 2), (result.AssetId, result.VersionNumber));
    }
}
