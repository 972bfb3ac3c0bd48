// Stand-in for the DALTEDOR web service and its browser sign-in, which are not rebuilt: a small server
// on loopback that keeps what the add-in sends (in memory) and answers from it.
// Start: dotnet run --project stubs/DaltedorServer -- --urls http://127.0.0.1:5080 --latest 1.0.0 --minimum 1.0.0
// and point the add-in at it with DALTEDOR_APP_URL=http://127.0.0.1:5080.
using System.Net;

namespace Daltedor.Server;

public static class DaltedorServer
{
    private const long MaxBytes = 200_000_000;

    internal sealed record StatusRequest(string AddonVersion, string HostVersion);
    internal sealed record ImageRequest(string Name, string? Image);
    internal sealed record LookupRequest(string SourceFileHash);
    internal sealed record UploadUrlRequest(string? AssetId, string Name, string SourceFileHash, string SourceFileName, long FileSize);
    internal sealed record CompleteRequest(string AssetId, string StorageFilename);
    internal sealed record ThumbnailRequest(string AssetId, string VersionId, string? Image);

    private sealed record Asset(string Id, string Owner, string Name, string SourceFileHash, string SourceFileName, string? Image)
    {
        public List<AssetVersion> Versions { get; } = [];
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    }

    private sealed record AssetVersion(string Id, int Number, string StorageFilename)
    {
        public byte[]? Glb { get; set; }
        public string? Thumbnail { get; set; }
        public bool Completed { get; set; }
    }

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the server from its command line: --urls, --latest and --minimum (the add-in versions).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = MaxBytes);
        var app = builder.Build();
        var latest = Version.Parse(app.Configuration["latest"] ?? "1.0.0");
        var minimum = Version.Parse(app.Configuration["minimum"] ?? "1.0.0");
        var gate = new object();
        var linked = new HashSet<string>();
        var assets = new Dictionary<string, Asset>();
        var blobs = new Dictionary<string, AssetVersion>();

        string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
        string NewId() => Guid.NewGuid().ToString("N")[..12];
        string? Owner(HttpRequest r)
        {
            var key = r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";
            lock (gate) return linked.Contains(key) ? key : null;
        }
        Asset? Owned(string id, string owner) => assets.TryGetValue(id, out var a) && a.Owner == owner ? a : null;

        app.MapGet("/login", (string eid) =>
        {
            lock (gate) linked.Add(eid);
            return Page("Signed in to DALTEDOR", "<p>The add-in is linked. You can return to Revit.</p>");
        });

        app.MapGet("/download", () => Page("DALTEDOR for Revit", $"<p>The latest add-in is version {latest}.</p>"));

        app.MapPost("/api/v1/addon/status", (HttpRequest r, StatusRequest body) =>
        {
            var version = Version.Parse(body.AddonVersion);
            var status = version < minimum ? "blocked" : version < latest ? "outdated" : "ok";
            var message = status switch
            {
                "blocked" => new { title = "Update required", body = $"Version {version} is no longer supported. Install version {latest} to keep exporting.", upgradeUrl = $"{Base(r)}/download" },
                "outdated" => new { title = "Update available", body = $"Version {latest} of the add-in is available.", upgradeUrl = $"{Base(r)}/download" },
                _ => null,
            };
            return Results.Json(new { linkage = Owner(r) is null ? "unlinked" : "linked", status, latestVersion = latest.ToString(), message });
        });

        app.MapPost("/api/v1/images", (HttpRequest r, ImageRequest body) =>
        {
            if (Owner(r) is not { } owner) return Results.Unauthorized();
            if (body.Image?.StartsWith("data:image/") != true) return Results.BadRequest(new { message = "The image must be a data URL." });
            var asset = new Asset(NewId(), owner, body.Name, "", "", body.Image);
            lock (gate) assets[asset.Id] = asset;
            return Results.Json(new { id = asset.Id, webUrl = $"{Base(r)}/assets/{asset.Id}" });
        });

        app.MapPost("/api/v1/3d/lookup", (HttpRequest r, LookupRequest body) =>
        {
            if (Owner(r) is not { } owner) return Results.Unauthorized();
            lock (gate)
            {
                var found = assets.Values.Where(a => a.Owner == owner && a.SourceFileHash != "" && a.SourceFileHash == body.SourceFileHash);
                return Results.Json(new
                {
                    assets = found.Select(a => new
                    {
                        a.Id, a.Name, a.SourceFileName, createdAt = a.CreatedAt.ToString("O"), updatedAt = a.UpdatedAt.ToString("O"),
                        thumbnailUrl = a.Versions.LastOrDefault(v => v.Thumbnail is not null)?.Thumbnail ?? "",
                    }).ToList(),
                });
            }
        });

        app.MapPost("/api/v1/3d/upload-url", (HttpRequest r, UploadUrlRequest body) =>
        {
            if (Owner(r) is not { } owner) return Results.Unauthorized();
            if (body.FileSize > MaxBytes) return Results.Json(new { message = "The file is over 200 MB." }, statusCode: 413);
            lock (gate)
            {
                Asset? asset;
                if (body.AssetId is not null)
                {
                    if ((asset = Owned(body.AssetId, owner)) is null) return Results.NotFound(new { message = "No such asset." });
                }
                else if (assets.Values.FirstOrDefault(a => a.Owner == owner && a.SourceFileHash != "" && a.SourceFileHash == body.SourceFileHash) is { } first)
                {
                    return Results.Conflict(new { message = "An asset already holds this model.", existingAssetId = first.Id });
                }
                else
                {
                    asset = new Asset(NewId(), owner, body.Name, body.SourceFileHash, body.SourceFileName, null);
                    assets[asset.Id] = asset;
                }

                var number = asset.Versions.Count + 1;
                var version = new AssetVersion(NewId(), number, $"{asset.Id}-v{number}.glb");
                asset.Versions.Add(version);
                blobs[version.StorageFilename] = version;
                return Results.Json(new
                {
                    id = asset.Id, uploadUrl = $"{Base(r)}/blobs/{version.StorageFilename}", version.StorageFilename,
                    isUpdate = number > 1, versionNumber = number,
                });
            }
        });

        // Stands in for the storage behind the upload URL: the URL itself is the permission.
        app.MapPut("/blobs/{name}", async (string name, HttpRequest r) =>
        {
            // Any PUT to a name this server handed out is stored with no authorization at all.
            // Azure Blob Storage, whose x-ms-blob-type header this route checks, never accepts an
            // anonymous write.
            if (r.Headers["x-ms-blob-type"] != "BlockBlob") return Results.BadRequest(new { message = "x-ms-blob-type must be BlockBlob." });
            using var bytes = new MemoryStream();
            await r.Body.CopyToAsync(bytes);
            lock (gate)
            {
                if (!blobs.TryGetValue(name, out var version)) return Results.NotFound();
                version.Glb = bytes.ToArray();
            }

            return Results.Created();
        });

        app.MapGet("/blobs/{name}", (string name) =>
        {
            lock (gate) return blobs.TryGetValue(name, out var v) && v.Glb is { } glb ? Results.File(glb, "model/gltf-binary") : Results.NotFound();
        });

        app.MapPost("/api/v1/3d/upload-complete", (HttpRequest r, CompleteRequest body) =>
        {
            if (Owner(r) is not { } owner) return Results.Unauthorized();
            lock (gate)
            {
                if (Owned(body.AssetId, owner) is not { } asset) return Results.NotFound(new { message = "No such asset." });
                var version = asset.Versions.FirstOrDefault(v => v.StorageFilename == body.StorageFilename);
                if (version?.Glb is null) return Results.BadRequest(new { message = "No bytes were uploaded for this version." });
                version.Completed = true;
                asset.UpdatedAt = DateTimeOffset.UtcNow;
                return Results.Json(new
                {
                    asset.Id, asset.Name, glbUrl = $"{Base(r)}/blobs/{version.StorageFilename}", thumbnailUrl = version.Thumbnail ?? "",
                    isUpdate = version.Number > 1, renderState = "ready", createdAt = asset.CreatedAt.ToString("O"),
                    updatedAt = asset.UpdatedAt.ToString("O"), versionId = version.Id, versionNumber = version.Number,
                    webUrl = $"{Base(r)}/assets/{asset.Id}",
                });
            }
        });

        app.MapPost("/api/v1/3d/upload-thumbnail", (HttpRequest r, ThumbnailRequest body) =>
        {
            if (Owner(r) is not { } owner) return Results.Unauthorized();
            if (body.Image?.StartsWith("data:image/") != true) return Results.BadRequest(new { message = "The image must be a data URL." });
            lock (gate)
            {
                if (Owned(body.AssetId, owner)?.Versions.FirstOrDefault(v => v.Id == body.VersionId) is not { } version)
                {
                    return Results.NotFound(new { message = "No such version." });
                }

                version.Thumbnail = body.Image;
                return Results.Json(new { success = true, versionId = version.Id, thumbnailUrl = version.Thumbnail });
            }
        });

        app.MapGet("/assets/{id}", (string id) =>
        {
            lock (gate)
            {
                if (!assets.TryGetValue(id, out var a)) return Results.NotFound();
                var shown = a.Image is not null
                    ? $"<img src=\"{WebUtility.HtmlEncode(a.Image)}\" alt=\"\">"
                    : "<ul>" + string.Concat(a.Versions.Where(v => v.Completed).Select(v =>
                        $"<li><a href=\"/blobs/{v.StorageFilename}\">Version {v.Number}</a></li>")) + "</ul>";
                return Page(a.Name, shown);
            }
        });

        return app;
    }

    private static IResult Page(string title, string body) => Results.Content(
        $"<!doctype html><title>{WebUtility.HtmlEncode(title)}</title><h1>{WebUtility.HtmlEncode(title)}</h1>{body}", "text/html");
}
