/*
 * Shared state for one upload. Setting Phase stores the value and then raises OnPhaseChanged, and
 * Complete records the result and then sets Done. Phase and Done go through Volatile and Result
 * through a lock, so another thread can read them while the upload is running.
 */
using Daltedor.Revit.Services;

namespace Daltedor.Revit.UI;

/// <summary>
/// Carries the data, phase and result of one upload.
/// </summary>
public sealed class UploadJob
{
    private readonly object _resultLock = new();
    private int _phase;   // UploadPhase, stored as int for a lock-free Volatile read.
    private int _done;    // 0/1.
    private UploadResult? _result;

    public required ExportKind Kind { get; init; }
    public string? ImageBase64 { get; init; }

    public byte[]? GlbBytes { get; set; }
    public ModelIdentityResult? Identity { get; init; }
    public string? ExistingAssetId { get; set; }

    public required string ApiKey { get; init; }
    public required string DisplayNameFallback { get; init; }
    public string HostVersion { get; init; } = string.Empty;
    public ExportScope Scope3d { get; init; } = ExportScope.Visible;
    public string? ThumbnailDataUrl { get; set; }

    public CancellationTokenSource Cts { get; } = new();
    public CancellationToken CancellationToken => Cts.Token;

    public Action? OnPhaseChanged { get; set; }

    public UploadPhase Phase
    {
        get => (UploadPhase)Volatile.Read(ref _phase);
        set
        {
            Volatile.Write(ref _phase, (int)value);
            // The callback runs on whichever thread set the phase, after the new value is stored,
            // so reading Phase inside it returns the new phase.
            OnPhaseChanged?.Invoke();
        }
    }

    public bool Done
    {
        get => Volatile.Read(ref _done) != 0;
        private set => Volatile.Write(ref _done, value ? 1 : 0);
    }

    public UploadResult? Result
    {
        get { lock (_resultLock) { return _result; } }
    }

    /// <summary>
    /// The result is stored under the lock before Done is raised, so a reader that sees Done true
    /// and then reads Result gets this value. A second call replaces the stored result.
    /// </summary>
    public void Complete(UploadResult result)
    {
        lock (_resultLock) { _result = result; }
        Done = true;
    }
}
