/*
 * Holds the addon's fixed settings: the server base address, which the DALTEDOR_APP_URL
 * environment variable can replace, the version string reported for the addon, export and upload
 * limits, HTTP timeouts and the relative API paths.
 */
namespace Daltedor.Revit;

/// <summary>
/// Shared constants.
/// </summary>
public static class Constants
{
    /// <summary>
    /// The environment variable DALTEDOR_APP_URL, when set, points every request and the sign-in page elsewhere.
    /// </summary>
    public static readonly string AppUrl = Environment.GetEnvironmentVariable("DALTEDOR_APP_URL") ?? "https://app.daltedor.com";
    public const string Source = "revit";
    public static readonly string AddonVersion = typeof(Constants).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}"
        : "0.0.0";
    public const string ExportName = "Revit export";
    public const int ExportPixelSize = 1920;
    /// <summary>
    /// The limit is in decimal units: 200 MB, which is about 190.7 MiB.
    /// </summary>
    public const long Max3dFileSizeBytes = 200_000_000L;
    public const int HttpControlTimeoutSeconds = 20;
    public const int HttpAzurePutTimeoutSeconds = 60;

    /// <summary>
    /// Each path starts with a slash and holds only the path part of an address.
    /// </summary>
    public static class Endpoints
    {
        public const string Images = "/api/v1/images";
        public const string Lookup3d = "/api/v1/3d/lookup";
        public const string UploadUrl3d = "/api/v1/3d/upload-url";
        public const string UploadComplete3d = "/api/v1/3d/upload-complete";
        public const string UploadThumbnail3d = "/api/v1/3d/upload-thumbnail";
        public const string AddonStatus = "/api/v1/addon/status";
        public const string Login = "/login";
    }
}
