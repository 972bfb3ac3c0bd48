/*
 * Each public method maps to one endpoint through PostAsync, which adds the JSON body and any
 * bearer key before calling SendAsync. PutBlobAsync skips PostAsync and uses the second client
 * with no key. SendAsync turns every error status, transport failure, unreadable body and timeout
 * into a failed ApiResult. So the only exceptions are a cancellation by the caller's token and
 * AddonStatusAsync, which throws on any failure.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Daltedor.Revit.Services;

/// <summary>
/// The calls to the DALTEDOR web service at Constants.AppUrl, and the only place that builds them: the
/// key goes as a bearer token with each call, bodies are camelCase JSON, and each answer comes back as
/// an ApiResult whose FailureKind follows the status code or the transport error.
/// </summary>
public static class ModelUpload
{
    /// <summary>
    /// Shared for the life of the process. Timeout covers each whole request, and its expiry
    /// reaches SendAsync, which reports it as a Network failure.
    /// </summary>
    private static readonly HttpClient Control = new() { Timeout = TimeSpan.FromSeconds(Constants.HttpControlTimeoutSeconds) };
    private static readonly HttpClient Blob = new() { Timeout = TimeSpan.FromSeconds(Constants.HttpAzurePutTimeoutSeconds) };

    /// <summary>
    /// Read from a failed answer's JSON. A 409 for a model already held names ExistingAssetId, and
    /// UploadPipeline retries on it.
    /// </summary>
    private sealed record ErrorBody(string? Message, string? ExistingAssetId);

    /// <summary>
    /// Throws when the service gives no answer; the controller counts a faulted task as none.
    /// </summary>
    public static async Task<AddonStatusResult> AddonStatusAsync(string? apiKey, string addonVersion, string hostVersion, CancellationToken cancellationToken)
    {
        // apiKey may be null here, so the status check also runs before linking, with no
        // Authorization header.
        var result = await PostAsync<AddonStatusResult>(
            Constants.Endpoints.AddonStatus, apiKey, new { addonVersion, hostVersion, source = Constants.Source }, cancellationToken);
        // Any failure leaves Value null, so a 401, a 500 or a timeout all throw here.
        return result.Value ?? throw new HttpRequestException($"Add-in status failed ({result.FailureKind}): {result.Message}");
    }

    public static Task<ApiResult<ImageUploadResponse>> UploadImageAsync(string apiKey, string name, string imageDataUrl, CancellationToken cancellationToken) =>
        PostAsync<ImageUploadResponse>(Constants.Endpoints.Images, apiKey, new { name, image = imageDataUrl, source = Constants.Source }, cancellationToken);

    public static Task<ApiResult<LookupResponse>> LookupAsync(string apiKey, string sourceFileHash, CancellationToken cancellationToken) =>
        PostAsync<LookupResponse>(Constants.Endpoints.Lookup3d, apiKey, new { sourceFileHash }, cancellationToken);

    /// <summary>
    /// A null assetId asks for a new asset, otherwise for the next version of that asset.
    /// </summary>
    public static Task<ApiResult<UploadUrlResponse>> RequestUploadUrlAsync(
        string apiKey, string? assetId, string name, ModelIdentityResult identity, long fileSize, CancellationToken cancellationToken) =>
        PostAsync<UploadUrlResponse>(Constants.Endpoints.UploadUrl3d, apiKey,
            new { assetId, name, identity.SourceFileHash, identity.SourceFileName, fileSize, source = Constants.Source }, cancellationToken);

    public static Task<ApiResult<CompleteResponse>> CompleteUploadAsync(string apiKey, string assetId, string storageFilename, CancellationToken cancellationToken) =>
        PostAsync<CompleteResponse>(Constants.Endpoints.UploadComplete3d, apiKey, new { assetId, storageFilename }, cancellationToken);

    public static Task<ApiResult<AttachThumbnailResponse>> AttachThumbnailAsync(
        string apiKey, string assetId, string versionId, string imageDataUrl, CancellationToken cancellationToken) =>
        PostAsync<AttachThumbnailResponse>(Constants.Endpoints.UploadThumbnail3d, apiKey, new { assetId, versionId, image = imageDataUrl }, cancellationToken);

    /// <summary>
    /// The upload URL carries its own permission, so the key is not sent with the bytes.
    /// </summary>
    public static Task<ApiResult<string>> PutBlobAsync(string uploadUrl, byte[] bytes, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = new ByteArrayContent(bytes) };
        // Azure Blob Storage's Put Blob requires this header to name the kind of blob to create.
        request.Headers.Add("x-ms-blob-type", "BlockBlob");
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("model/gltf-binary");
        // The body is read as text: an empty body gives an empty string, not null, so a success
        // with no content still succeeds.
        return SendAsync(Blob, request, async (content, token) => await content.ReadAsStringAsync(token), cancellationToken);
    }

    private static Task<ApiResult<T>> PostAsync<T>(string route, string? apiKey, object body, CancellationToken cancellationToken)
    {
        // JsonContent.Create uses the web defaults, which write camelCase, so
        // identity.SourceFileHash goes out as sourceFileHash.
        var request = new HttpRequestMessage(HttpMethod.Post, Constants.AppUrl + route) { Content = JsonContent.Create(body) };
        if (apiKey is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        }

        // The web defaults also match names without regard to case when reading.
        return SendAsync(Control, request, (content, token) => content.ReadFromJsonAsync<T>(token), cancellationToken);
    }

    private static async Task<ApiResult<T>> SendAsync<T>(
        HttpClient client, HttpRequestMessage request, Func<HttpContent, CancellationToken, Task<T?>> read, CancellationToken cancellationToken)
    {
        // Disposing the request also disposes its content, on every path out.
        using var _ = request;
        try
        {
            using var response = await client.SendAsync(request, cancellationToken);
            var status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(response.Content, cancellationToken);
                // The service's own message comes first. An error body with no message, or one
                // that is not JSON, falls back to the reason phrase, such as Conflict.
                return ApiResult<T>.Failure(KindFor(status), status, error?.Message ?? response.ReasonPhrase, error?.ExistingAssetId);
            }

            // A body of JSON null reads as null and becomes BadResponse, keeping the status.
            return await read(response.Content, cancellationToken) is { } value
                ? ApiResult<T>.Success(value, status)
                : ApiResult<T>.Failure(UploadFailureKind.BadResponse, status, "Empty response.");
        }
        catch (JsonException ex)
        {
            // A success body that is not the expected JSON ends here, with status 0.
            return ApiResult<T>.Failure(UploadFailureKind.BadResponse, 0, ex.Message);
        }
        catch (HttpRequestException ex)
        {
            return ApiResult<T>.Failure(UploadFailureKind.Network, 0, ex.Message);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // An HttpClient timeout arrives as a cancellation while the caller's token is still
            // uncancelled. The filter lets a cancellation the caller asked for pass on as an
            // exception.
            return ApiResult<T>.Failure(UploadFailureKind.Network, 0, $"No answer within {client.Timeout.TotalSeconds} s.");
        }
    }

    private static async Task<ErrorBody?> ReadErrorAsync(HttpContent content, CancellationToken cancellationToken)
    {
        try
        {
            // An empty or non-JSON error body throws JsonException and gives null. A transport
            // failure while reading reaches SendAsync's catches.
            return await content.ReadFromJsonAsync<ErrorBody>(cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: 409 gives Conflict, 503 gives ServerError and 429 gives Other.
    /// </summary>
    private static UploadFailureKind KindFor(int status) => status switch
    {
        400 => UploadFailureKind.BadRequest,
        401 => UploadFailureKind.Unauthorized,
        403 => UploadFailureKind.Forbidden,
        404 => UploadFailureKind.NotFound,
        409 => UploadFailureKind.Conflict,
        413 => UploadFailureKind.PayloadTooLarge,
        >= 500 => UploadFailureKind.ServerError,
        _ => UploadFailureKind.Other,
    };
}
