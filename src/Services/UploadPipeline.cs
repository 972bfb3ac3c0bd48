/*
 * Carries one UploadJob through the service. An image takes one call. A 3D model takes a size
 * check, an optional lookup by source file hash, and an upload URL request with at most one retry
 * on conflict. Then come the byte PUT, completion and an optional thumbnail. Each step sets
 * job.Phase first, and a failed result returns at once as an UploadResult.
 */
using Daltedor.Revit.UI;

namespace Daltedor.Revit.Services;

/// <summary>
/// Runs one upload job against the web service and ends every path, a thrown exception included, in
/// job.Complete, since the controller waits for job.Done.
/// </summary>
public static class UploadPipeline
{
    public static async Task RunAsync(UploadJob job)
    {
        try
        {
            var result = job.Kind == ExportKind.Image ? await UploadImageAsync(job) : await Upload3dAsync(job);
            // Done is set for failed results too; only an exception leaves Phase where it stopped.
            job.Phase = UploadPhase.Done;
            job.Complete(result);
        }
        catch (Exception ex)
        {
            Log.Error("Upload failed", ex);
            // A cancellation by the job's token also ends here, as Other with the exception's
            // message.
            job.Complete(Failure(UploadFailureKind.Other, ex.Message));
        }
    }

    private static async Task<UploadResult> UploadImageAsync(UploadJob job)
    {
        job.Phase = UploadPhase.SendingBytes;
        var image = await ModelUpload.UploadImageAsync(job.ApiKey, job.DisplayNameFallback, job.ImageBase64!, job.CancellationToken);
        if (!image.IsSuccess)
        {
            return Failure(image);
        }

        return new UploadResult { Success = true, AssetId = image.Value!.Id, AssetName = job.DisplayNameFallback, WebUrl = image.Value.WebUrl };
    }

    /// <summary>
    /// A 409 that names an existing asset for the same model is answered by asking again for a
    /// version of that asset.
    /// </summary>
    private static async Task<UploadResult> Upload3dAsync(UploadJob job)
    {
        var bytes = job.GlbBytes!;
        // Checked before any call, so an oversized model costs no requests.
        if (bytes.Length > Constants.Max3dFileSizeBytes)
        {
            return Failure(UploadFailureKind.PayloadTooLarge, $"The GLB is {bytes.Length} bytes.");
        }

        var token = job.CancellationToken;
        var identity = job.Identity ?? ModelIdentityResult.Empty;
        // The lookup runs only for a job with no target asset and a known identity.
        if (job.ExistingAssetId is null && identity.HasIdentity)
        {
            var lookup = await ModelUpload.LookupAsync(job.ApiKey, identity.SourceFileHash, token);
            if (!lookup.IsSuccess)
            {
                return Failure(lookup);
            }

            // The first match becomes the target; no match leaves the id null, which asks for a
            // new asset.
            job.ExistingAssetId = lookup.Value!.Assets?.FirstOrDefault()?.Id;
        }

        job.Phase = UploadPhase.RequestingUrl;
        var recovered = false;
        var url = await ModelUpload.RequestUploadUrlAsync(job.ApiKey, job.ExistingAssetId, job.DisplayNameFallback, identity, bytes.Length, token);
        // There is one retry only: a 409 naming no asset, or a second failure, is returned as a
        // failure.
        if (url.FailureKind == UploadFailureKind.Conflict && url.ExistingAssetId is { } existing)
        {
            Log.Info($"Asset {existing} already holds this model; uploading a version of it.");
            recovered = true;
            job.ExistingAssetId = existing;
            url = await ModelUpload.RequestUploadUrlAsync(job.ApiKey, existing, job.DisplayNameFallback, identity, bytes.Length, token);
        }

        if (!url.IsSuccess)
        {
            return Failure(url);
        }

        job.Phase = UploadPhase.SendingBytes;
        var put = await ModelUpload.PutBlobAsync(url.Value!.UploadUrl, bytes, token);
        if (!put.IsSuccess)
        {
            return Failure(put);
        }

        job.Phase = UploadPhase.Finalizing;
        // url.Value.Id is the asset the URL was issued for, new or existing.
        var completed = await ModelUpload.CompleteUploadAsync(job.ApiKey, url.Value.Id, url.Value.StorageFilename, token);
        if (!completed.IsSuccess)
        {
            return Failure(completed);
        }

        var asset = completed.Value!;
        if (!string.IsNullOrEmpty(job.ThumbnailDataUrl))
        {
            job.Phase = UploadPhase.AttachingThumbnail;
            var thumbnail = await ModelUpload.AttachThumbnailAsync(job.ApiKey, asset.Id, asset.VersionId, job.ThumbnailDataUrl, token);
            if (!thumbnail.IsSuccess)
            {
                // A failed thumbnail is only logged; the upload still reports success.
                Log.Warn($"Thumbnail not attached ({thumbnail.FailureKind}): {thumbnail.Message}");
            }
        }

        return new UploadResult
        {
            Success = true,
            AssetId = asset.Id,
            AssetName = asset.Name,
            VersionNumber = asset.VersionNumber,
            WebUrl = asset.WebUrl,
            RecoveredFromConflict = recovered,
        };
    }

    /// <summary>
    /// When there is no message, the status stands in, as "HTTP 500".
    /// </summary>
    private static UploadResult Failure<T>(ApiResult<T> result) =>
        Failure(result.FailureKind, result.Message ?? $"HTTP {result.StatusCode}");

    private static UploadResult Failure(UploadFailureKind kind, string message) =>
        new() { FailureKind = kind, FailureMessage = message };
}
