/*
 * Builds an identity for a saved Revit project by SHA-256 hashing its normalized path, a fixed
 * kind tag and the document's creation GUID, returning the lowercase hex digest with the bare file
 * name; a document without a path yields the empty result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Daltedor.Revit.Services;

public readonly record struct ModelIdentityResult(string SourceFileHash, string SourceFileName)
{
    /// <summary>
    /// Only the hash decides presence.
    /// </summary>
    public bool HasIdentity => !string.IsNullOrEmpty(SourceFileHash);

    public static ModelIdentityResult Empty => new(string.Empty, string.Empty);
}

public static class ModelIdentity
{
    private const string KindRevit = "revit";

    /// <param name="document">The active Revit document.</param>
    /// <returns>
    /// The stable model identity for the current saved Revit project, or
    /// <see cref="ModelIdentityResult.Empty"/> when the project is unsaved.
    /// </returns>
    public static ModelIdentityResult ComputeForCurrentProject(Autodesk.Revit.DB.Document document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var pathName = document.PathName ?? string.Empty;
        if (string.IsNullOrEmpty(pathName))
        {
            return ModelIdentityResult.Empty;
        }

        var normalizedPath = NormalizePath(pathName);
        var projectId = document.CreationGUID.ToString();

        // Newlines separate the three parts so their boundaries stay distinct in the hashed text.
        var identity = Sha256Lowercase($"{normalizedPath}\n{KindRevit}\n{projectId}");
        var sourceFileName = Path.GetFileName(pathName);
        return new ModelIdentityResult(identity, sourceFileName);
    }

    /// <summary>
    /// For example, C:\A\B.rvt becomes c:/a/b.rvt, so slash or letter-case differences give the
    /// same hash.
    /// </summary>
    private static string NormalizePath(string path) =>
        path.Replace('\\', '/').Normalize(NormalizationForm.FormC).ToLowerInvariant();

    private static string Sha256Lowercase(string input)
    {
        var bytes = Encoding.UTF8.GetBytes(input);
        // Always 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
