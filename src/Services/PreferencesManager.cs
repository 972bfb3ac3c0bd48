/*
 * Keeps one JSON file of preferences under a process-wide lock. Every change is a
 * read-modify-write through Update, and the API key is the stored UserUniqueId.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Daltedor.Revit.Services;

/// <summary>
/// The user's saved state. UserUniqueId is the add-in's key: empty means not linked.
/// </summary>
public sealed record DaltedorPreferences
{
    public string UserUniqueId { get; init; } = string.Empty;
    public string LastAssetIdUtf8 { get; init; } = string.Empty;
    public string LastAssetNameUtf8 { get; init; } = string.Empty;
    public int LastAssetVersion { get; init; } = -1;
    public string LastAssetSourceHash { get; init; } = string.Empty;
    public ExportKind LastExportKind { get; init; }
    public ExportScope Last3dExportScope { get; init; }
    public long LastExportSuccessAt { get; init; }
    /// <summary>
    /// Initialisers also fill keys absent from the file, so a file without WebpQuality still reads
    /// 85.
    /// </summary>
    public int WebpQuality { get; init; } = 85;
}

/// <summary>
/// Keeps <see cref="DaltedorPreferences"/> as JSON in the user's local application data folder.
/// </summary>
public static class PreferencesManager
{
    private static readonly object Gate = new();

    internal static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Daltedor");

    private static string FilePath => Path.Combine(DataFolder, "preferences.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static DaltedorPreferences Read()
    {
        // The lock is re-entrant, so Update can call Read while holding it; it only orders threads
        // of this process.
        lock (Gate)
        {
            try
            {
                // A file holding JSON null also gives the defaults. Errors other than these two,
                // such as denied access, reach the caller.
                return JsonSerializer.Deserialize<DaltedorPreferences>(File.ReadAllText(FilePath)) ?? new();
            }
            catch (Exception exception) when (exception is IOException or JsonException)
            {
                return new();
            }
        }
    }

    public static void Update(Func<DaltedorPreferences, DaltedorPreferences> change)
    {
        lock (Gate)
        {
            // Reading inside the writer's lock keeps two concurrent updates from losing either
            // change.
            var next = change(Read());
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(next));
        }
    }

    public static string? GetApiKey()
    {
        var key = Read().UserUniqueId;
        // Empty maps to null, so web calls send no bearer header.
        return string.IsNullOrEmpty(key) ? null : key;
    }

    public static string GenerateAndStoreApiKey()
    {
        // 32 random bytes give 64 lowercase hex characters, and the key is saved before it is
        // returned.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Update(p => p with { UserUniqueId = key });
        return key;
    }
}
