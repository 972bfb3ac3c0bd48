/*
 * Drives a Revit palette as a stage machine with the stages SignedOut, Linking, Ready, Exporting,
 * Uploading and Failure. Button clicks, radio changes, Revit Idling callbacks and a Revit
 * ExternalEvent wake all feed one UI-thread method, Pump, which moves the stages forward.
 * Background work, meaning status probes, the upload pipeline and the link-confirmation timer,
 * never touches the panel directly. It only calls Wake, and the next Pump reads the finished task
 * or job. Every render goes through ApplyCurrentStage. It takes a PaletteContext snapshot of
 * controller fields, preferences and the active document and turns it into a StageView for the
 * panel.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Daltedor.Revit.Services;
using Daltedor.Revit.Services.GlbExport;

namespace Daltedor.Revit.UI;

internal sealed class PaletteController
{

    private PalettePanel? _panel;
    private UIApplication? _uiApp;

    /// <summary>
    /// Raised from timer and thread-pool callbacks so their results are handled on Revit's thread
    /// through WakeHandler.Execute, even when Idling isn't firing.
    /// </summary>
    private ExternalEvent? _wakeEvent;

    private PaletteStage _stage = PaletteStage.SignedOut;
    private PendingAction _pendingAction = PendingAction.None;
    /// <summary>
    /// Set by Unlink and consumed by the next SignedOut render, which clears it together with
    /// _sessionUnauthorized.
    /// </summary>
    private bool _wasJustUnlinked;

    private bool _sessionUnauthorized;

    private UploadJob? _activeJob;

    /// <summary>
    /// Upload phase shown by the last render; Pump re-renders only when the job's phase differs,
    /// not on every idle tick.
    /// </summary>
    private UploadPhase _lastRenderedUploadPhase;

    /// <summary>
    /// Result banner state. It applies only while the active document matches _bannerDoc; Pump
    /// clears all of it when the user switches documents.
    /// </summary>
    private bool _bannerShowing;
    private ExportKind _bannerKind;
    private string _bannerHeadline = string.Empty;
    private string? _bannerWebUrl;
    private Document? _bannerDoc;

    private string _lastSuccessAssetName = string.Empty;
    private string _lastFailureCopy = string.Empty;

    /// <summary>
    /// Ready-stage hint, scoped to the document it was raised for, the same way as the banner.
    /// </summary>
    private Document? _readyHintDoc;
    private string _readyHint = string.Empty;
    private string _exportingSubText = string.Empty;

    private ExportRadioId _selectedRadio = ExportRadioId.Image;

    /// <summary>
    /// Makes sure the startup status probe is started once per controller, on the first pump that
    /// has a UIApplication.
    /// </summary>
    private bool _startupStatusKicked;
    private Task<AddonStatusResult>? _startupStatusTask;

    private bool _linkConfirmActive;
    private Task<AddonStatusResult>? _linkConfirmTask;
    /// <summary>
    /// Both are Environment.TickCount64 milliseconds. Starting at t=0, the first probe is due at
    /// 2500 and the deadline is 300000.
    /// </summary>
    private long _linkConfirmNextProbeMs;
    private long _linkConfirmDeadlineMs;
    private Timer? _linkConfirmTimer;
    private const long LinkConfirmIntervalMs = 2_500;
    private const long LinkConfirmTimeoutMs = 5 * 60_000;

    /// <summary>
    /// Starts as Ok with empty text, so nothing is gated until a status probe answers.
    /// </summary>
    private VersionVerdict _version = new(VersionGate.Ok, "", "", "");
    private string _linkingSubText = string.Empty;

    /// <summary>
    /// Identity cache: recomputed only when the document or its PathName changes.
    /// </summary>
    private Document? _identityDoc;
    private string _identityPath = string.Empty;
    private ModelIdentityResult? _identity;

    private sealed class WakeHandler : IExternalEventHandler
    {
        private readonly PaletteController _owner;
        public WakeHandler(PaletteController owner) => _owner = owner;
        public void Execute(UIApplication app)
        {
            _owner._uiApp = app;
            // Runs Pump inside an external-event context, where the Revit API may be used.
            _owner.Pump();
        }
        public string GetName() => "DALTEDOR palette wake";
    }

    private sealed class BuildProgressSink : IProgress<ExportProgress>
    {
        private readonly PaletteController _owner;
        private long _lastUpdateMs;

        public BuildProgressSink(PaletteController owner) => _owner = owner;

        /// <summary>
        /// Throttles progress to one update per 100 ms. Reports at 0, 60 and 130 ms after the last
        /// accepted one render at 0 and 130 only. It renders synchronously because the GLB build
        /// runs on the calling thread.
        /// </summary>
        public void Report(ExportProgress value)
        {
            var now = Environment.TickCount64;
            if (now - _lastUpdateMs < 100)
            {
                return;
            }

            _lastUpdateMs = now;
            _owner._exportingSubText = $"Element {value.ElementsProcessed}…";
            _owner.ApplyCurrentStage();
            _owner._panel?.FlushRender();
        }
    }

    public void Attach(PalettePanel panel)
    {
        _panel = panel;
        panel.AttachController(this);

        // Created during Attach so later Wake calls have an event to raise. After Shutdown, Wake
        // does nothing because the event is null.
        _wakeEvent = ExternalEvent.Create(new WakeHandler(this));

        var prefs = PreferencesManager.Read();
        _selectedRadio = RadioFromPrefs(prefs);
        _lastSuccessAssetName = prefs.LastAssetNameUtf8;

        // Resolved before the first render so the panel opens on Ready or SignedOut depending on
        // whether an API key is stored.
        ResolveInitialStage();
        ApplyCurrentStage();
    }

    public void Shutdown()
    {
        StopLinkConfirmation();
        _wakeEvent?.Dispose();
        _wakeEvent = null;
    }

    public void OnIdling(object? sender, IdlingEventArgs e)
    {
        if (sender is UIApplication app)
        {
            _uiApp = app;
        }

        Pump();

        if (_activeJob is not null || _pendingAction != PendingAction.None)
        {
            // Keeps Idling events coming without Revit's usual delay while a job runs or an export
            // waits, so phase changes and completion show up quickly.
            e.SetRaiseWithoutDelay();
        }
    }

    private void Wake() => _wakeEvent?.Raise();

    /// <summary>
    /// Order matters. Status results come first, because they can change the stage or the version
    /// gate. Stale banner and hint state for other documents is dropped next. A queued export then
    /// starts and returns early, so the job it creates is only checked on a later pump.
    /// </summary>
    private void Pump()
    {
        PumpStatusChecks();

        var doc = _uiApp?.ActiveUIDocument?.Document;
        if (_bannerShowing && !IsSameDocument(doc, _bannerDoc))
        {
            ClearResultBanner();
        }

        if (_readyHint.Length > 0 && !IsSameDocument(doc, _readyHintDoc))
        {
            ClearReadyHint();
        }

        if (_stage == PaletteStage.Ready)
        {
            // Banner headlines and Open-in-DALTEDOR visibility are computed per-frame from _bannerDoc; refresh
            // so switching docs with the palette open surfaces correct affordances without an external click.
            ApplyCurrentStage();
        }

        // The export is queued by the click handler and started here, so the Exporting stage can
        // render before the build takes over the thread.
        if (_pendingAction == PendingAction.StartExport)
        {
            _pendingAction = PendingAction.None;
            BeginExport();
            return;
        }

        // A finished job is consumed once and _activeJob is cleared. Until then, only a phase
        // change triggers a render.
        if (_activeJob is { } job)
        {
            if (job.Done)
            {
                ConsumeCompletedJob(job);
            }
            else if (job.Phase != _lastRenderedUploadPhase)
            {
                ApplyCurrentStage();
            }
        }
    }

    public void OnPaletteShown(UIApplication app)
    {
        _uiApp = app;
        // Other stages such as Linking, Exporting or Failure keep their state when the palette is
        // reshown. Only the two resting stages are re-derived from the stored key.
        if (_stage is PaletteStage.SignedOut or PaletteStage.Ready)
        {
            ResolveInitialStage();
        }

        ApplyCurrentStage();
    }

    public void OnButtonClicked(ButtonAction action)
    {
        switch (action)
        {
            case ButtonAction.LinkAccount:
                StartLinkAccount();
                break;
            case ButtonAction.CancelLink:
                CancelLink();
                break;
            case ButtonAction.Unlink:
                Unlink();
                break;
            case ButtonAction.Export:
                QueueExport();
                break;
            case ButtonAction.SwitchTo3DView:
                SwitchTo3DView();
                break;
            case ButtonAction.OpenInDaltedor:
                OpenInDaltedor();
                break;
            case ButtonAction.Upgrade:
                OpenUpgrade();
                break;
            case ButtonAction.CloseFailure:
            // Leaving a failure or a replace prompt goes back to Ready when a key exists,
            // otherwise to SignedOut.
            case ButtonAction.TryAgain:
            case ButtonAction.ReplaceBack:
                TransitionToReadyOrSignedOut();
                break;
            case ButtonAction.ReplaceNewCopy:
            case ButtonAction.ReplaceExisting:
                QueueExport();
                break;
        }
    }

    public void OnRadioChanged(ExportRadioId radio)
    {
        if (_selectedRadio == radio)
        {
            return;
        }

        _selectedRadio = radio;
        // The choice is saved to preferences even when the stage isn't Ready. Only the Ready view
        // shows the radios, so only then is a re-render needed.
        PersistSelectedScope(radio);
        if (_stage == PaletteStage.Ready)
        {
            ApplyCurrentStage();
        }
    }

    private void ResolveInitialStage()
    {
        var hasKey = !string.IsNullOrEmpty(PreferencesManager.GetApiKey());
        _stage = hasKey ? PaletteStage.Ready : PaletteStage.SignedOut;
    }

    private void TransitionToReadyOrSignedOut()
    {
        var hasKey = !string.IsNullOrEmpty(PreferencesManager.GetApiKey());
        SetStage(hasKey ? PaletteStage.Ready : PaletteStage.SignedOut);
    }

    /// <summary>
    /// Does nothing when the stage is unchanged, so callers that must re-render anyway call
    /// ApplyCurrentStage themselves.
    /// </summary>
    private void SetStage(PaletteStage stage)
    {
        if (_stage == stage)
        {
            return;
        }

        Log.Info($"Palette stage: {_stage} -> {stage}");
        _stage = stage;
        ApplyCurrentStage();
    }

    private void ApplyCurrentStage()
    {
        if (_panel is null)
        {
            return;
        }

        StageView view;
        // A Blocked verdict replaces every stage view. An Outdated one keeps the normal view and
        // adds a notice.
        if (_version.Gate == VersionGate.Blocked)
        {
            view = StageViews.BuildBlocked(_version);
        }
        else
        {
            var ctx = SnapshotContext();
            view = StageViews.DefaultStageView(_stage, ctx);
            if (_version.Gate == VersionGate.Outdated)
            {
                view = view with { Notice = StageViews.NoticeFromVerdict(_version) };
            }
        }

        // Flag belongs to this signed-out render only; any view switch (including Blocked) clears it.
        if (_stage == PaletteStage.SignedOut)
        {
            _wasJustUnlinked = false;
            _sessionUnauthorized = false;
        }

        if (_activeJob is { } jobForView)
        {
            _lastRenderedUploadPhase = jobForView.Phase;
        }

        _panel.ApplyStageView(view);
    }

    private PaletteContext SnapshotContext()
    {
        var uiDoc = _uiApp?.ActiveUIDocument;
        var doc = uiDoc?.Document;
        var is3D = doc?.ActiveView is View3D;
        // True only when at least one element is selected. A missing UI document or selection
        // gives false.
        var hasSel = uiDoc?.Selection?.GetElementIds()?.Count > 0;
        var hasKey = !string.IsNullOrEmpty(PreferencesManager.GetApiKey());
        var prefs = PreferencesManager.Read();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var phase = _activeJob?.Phase ?? UploadPhase.Queued;

        // Marks the document as matching the last uploaded model, compared by source-file hash. An
        // empty stored hash always gives false.
        var knownPrior = false;
        if (doc is not null && !string.IsNullOrEmpty(prefs.LastAssetSourceHash))
        {
            var id = IdentityFor(doc);
            knownPrior = id.HasIdentity && string.Equals(
                id.SourceFileHash, prefs.LastAssetSourceHash, StringComparison.Ordinal);
        }

        return new PaletteContext
        {
            HasApiKey = hasKey,
            HasDocument = doc is not null,
            ActiveViewIs3D = is3D,
            HasSelection = hasSel,
            WasJustUnlinked = _wasJustUnlinked,
            SessionUnauthorized = _sessionUnauthorized,
            SelectedRadio = _selectedRadio,
            LastAssetName = _lastSuccessAssetName,
            LastExportSuccessAt = prefs.LastExportSuccessAt,
            NowUnixSeconds = now,
            BannerShowing = _bannerShowing,
            BannerKind = _bannerKind,
            BannerHeadline = _bannerHeadline,
            BannerHasWebUrl = !string.IsNullOrEmpty(_bannerWebUrl),
            KnownPriorAsset = knownPrior,
            ReadyHint = _readyHint,
            LinkingSubText = _linkingSubText,
            UploadPhase = phase,
            ExportingSubText = _exportingSubText,
            FailureCopy = _lastFailureCopy,
        };
    }

    private void StartLinkAccount()
    {
        // Reuses the stored key or creates one, then sends it as the eid query parameter so the
        // browser sign-in can be matched to this add-in.
        var key = PreferencesManager.GetApiKey() ?? PreferencesManager.GenerateAndStoreApiKey();
        Platform.OpenUrl($"{Constants.AppUrl}{Constants.Endpoints.Login}?eid={key}");

        _wasJustUnlinked = false;
        _sessionUnauthorized = false;

        StartLinkConfirmation();
        // Clicking Link again while already Linking restarts polling and re-renders the reset
        // sub-text, because SetStage would skip an unchanged stage.
        if (_stage == PaletteStage.Linking)
        {
            ApplyCurrentStage();
        }
        else
        {
            SetStage(PaletteStage.Linking);
        }
    }

    private void CancelLink()
    {
        StopLinkConfirmation();
        SetStage(PaletteStage.SignedOut);
    }

    private void StartLinkConfirmation()
    {
        var now = Environment.TickCount64;
        _linkingSubText = "Waiting for confirmation…";
        _linkConfirmActive = true;
        _linkConfirmTask = null;
        _linkConfirmNextProbeMs = now + LinkConfirmIntervalMs;
        _linkConfirmDeadlineMs = now + LinkConfirmTimeoutMs;

        // The timer only wakes the UI thread every 2.5 s. The probes themselves are started and
        // read in PumpLinkConfirmation.
        _linkConfirmTimer?.Dispose();
        _linkConfirmTimer = new Timer(
            _ => Wake(),
            null,
            LinkConfirmIntervalMs,
            LinkConfirmIntervalMs);
    }

    // Does not wake the UI thread — caller already left the linking stage or will re-render itself.
    private void StopLinkConfirmation()
    {
        _linkConfirmActive = false;
        _linkConfirmTask = null;
        _linkConfirmTimer?.Dispose();
        _linkConfirmTimer = null;
    }

    /// <summary>
    /// Polling stops but the stage stays Linking. The user finishes by linking again or by
    /// cancelling.
    /// </summary>
    private void OnLinkConfirmTimeout()
    {
        StopLinkConfirmation();
        _linkingSubText = "Still waiting. Finish signing in, then choose Open browser — or Cancel.";
        if (_stage == PaletteStage.Linking)
        {
            ApplyCurrentStage();
        }

        Log.Info("Link confirmation timed out; awaiting user.");
    }

    private void PumpStatusChecks()
    {
        if (!_startupStatusKicked && _uiApp is not null)
        {
            _startupStatusKicked = true;
            _startupStatusTask = KickStatusProbe();
        }

        // The startup probe result is applied whatever the stage, which can set the version gate
        // and move Ready or Failure to SignedOut.
        if (_startupStatusTask is { IsCompleted: true } startupTask)
        {
            _startupStatusTask = null;
            ApplyStatusResult(SafeStatus(startupTask));
        }

        if (_stage == PaletteStage.Linking)
        {
            PumpLinkConfirmation();
        }
    }

    /// <summary>
    /// At most one probe is in flight. A finished probe is applied first and can end linking. A new
    /// probe starts only when none is running and the next due time has passed. The deadline is
    /// checked only between probes.
    /// </summary>
    private void PumpLinkConfirmation()
    {
        if (!_linkConfirmActive)
        {
            return;
        }

        var now = Environment.TickCount64;
        if (_linkConfirmTask is { IsCompleted: true } confirmTask)
        {
            _linkConfirmTask = null;
            ApplyStatusResult(SafeStatus(confirmTask));
            // A "linked" answer has moved the stage on, so polling stops here.
            if (_stage != PaletteStage.Linking)
            {
                StopLinkConfirmation();
                return;
            }
        }

        if (_linkConfirmTask is null)
        {
            if (now >= _linkConfirmDeadlineMs)
            {
                OnLinkConfirmTimeout();
                return;
            }

            if (now >= _linkConfirmNextProbeMs)
            {
                var key = PreferencesManager.GetApiKey();
                // Without a stored key nothing can be probed, so polling stops quietly.
                if (string.IsNullOrEmpty(key))
                {
                    StopLinkConfirmation();
                    return;
                }

                _linkConfirmNextProbeMs = now + LinkConfirmIntervalMs;
                _linkConfirmTask = KickStatusProbe();
            }
        }
    }

    private Task<AddonStatusResult> KickStatusProbe()
    {
        var key = PreferencesManager.GetApiKey();
        var hostVersion = _uiApp?.Application.VersionNumber ?? string.Empty;
        // The status call runs on the thread pool with no cancellation. The continuation wakes the
        // UI thread whether the task succeeds, faults or is cancelled.
        var task = Task.Run(() =>
            ModelUpload.AddonStatusAsync(
                key,
                Constants.AddonVersion,
                hostVersion,
                CancellationToken.None));

        task.ContinueWith(_ => Wake(), TaskScheduler.Default);
        return task;
    }

    private static AddonStatusResult? SafeStatus(Task<AddonStatusResult> task)
    {
        // A faulted or cancelled probe gives null, so a failed status check changes nothing in the
        // palette.
        return task.Status == TaskStatus.RanToCompletion ? task.Result : null;
    }

    private void ApplyStatusResult(AddonStatusResult? result)
    {
        if (result is null)
        {
            return;
        }

        ApplyVersionGate(result);
        ApplyLinkage(result);
    }

    private void ApplyVersionGate(AddonStatusResult result)
    {
        // Any status string other than these two, null included, counts as Ok.
        var gate = result.Status switch
        {
            "outdated" => VersionGate.Outdated,
            "blocked" => VersionGate.Blocked,
            _ => VersionGate.Ok,
        };

        var message = result.Message;
        // A gate without message text would show an empty notice, so it is downgraded to Ok.
        if (gate != VersionGate.Ok && message is null)
        {
            Log.Warn($"Addon status '{result.Status}' carried no message; ignoring version gate.");
            gate = VersionGate.Ok;
        }

        _version = new VersionVerdict(
            gate,
            message?.Title ?? string.Empty,
            message?.Body ?? string.Empty,
            message?.UpgradeUrl ?? string.Empty);
        ApplyCurrentStage();
    }

    private void ApplyLinkage(AddonStatusResult result)
    {
        // Linkage strings other than these two are ignored.
        switch (result.Linkage)
        {
            case "linked":
                _sessionUnauthorized = false;
                if (_stage == PaletteStage.Linking)
                {
                    StopLinkConfirmation();
                    SetStage(PaletteStage.Ready);
                }

                break;

            case "unlinked":
                // While Linking, "unlinked" only means the browser sign-in isn't confirmed yet, so
                // polling simply continues.
                if (_stage == PaletteStage.Linking)
                {
                    break;
                }

                // Only the resting stages are sent back to SignedOut. Exporting and Uploading are
                // left to finish.
                if (_stage is PaletteStage.Ready or PaletteStage.Failure)
                {
                    _sessionUnauthorized = true;
                    ClearResultBanner();
                    SetStage(PaletteStage.SignedOut);
                }

                break;
        }
    }

    private void Unlink()
    {
        // Clears the account id and every remembered asset field. The stored API key is left as it
        // is.
        PreferencesManager.Update(p => p with
        {
            UserUniqueId = string.Empty,
            LastAssetIdUtf8 = string.Empty,
            LastAssetNameUtf8 = string.Empty,
            LastAssetVersion = -1,
            LastAssetSourceHash = string.Empty
        });

        StopLinkConfirmation();

        ClearResultBanner();
        _wasJustUnlinked = true;
        _sessionUnauthorized = false;
        SetStage(PaletteStage.SignedOut);
    }

    private void OpenInDaltedor()
    {
        if (!string.IsNullOrEmpty(_bannerWebUrl))
        {
            Platform.OpenUrl(_bannerWebUrl);
        }
    }

    private void OpenUpgrade()
    {
        if (!string.IsNullOrEmpty(_version.UpgradeUrl))
        {
            Platform.OpenUrl(_version.UpgradeUrl);
        }
    }

    private void ClearResultBanner()
    {
        _bannerShowing = false;
        _bannerKind = ExportKind.Image;
        _bannerHeadline = string.Empty;
        _bannerWebUrl = null;
        _bannerDoc = null;
    }

    private void SwitchTo3DView()
    {
        var uiDoc = _uiApp?.ActiveUIDocument;
        var doc = uiDoc?.Document;
        if (doc is null || uiDoc is null)
        {
            ApplyCurrentStage();
            return;
        }

        var view3D = FindDefaultView3D(doc);
        if (view3D is null)
        {
            _readyHint = "No 3D view found in this project. Create a 3D view to upload to DALTEDOR.";
            _readyHintDoc = doc;
            ApplyCurrentStage();
            return;
        }

        ClearReadyHint();
        uiDoc.ActiveView = view3D;
        ApplyCurrentStage();
    }

    private void ClearReadyHint()
    {
        _readyHint = string.Empty;
        _readyHintDoc = null;
    }

    /// <summary>
    /// Two nulls count as the same document. A null and a non-null one, or any object no longer
    /// valid, count as different.
    /// </summary>
    private static bool IsSameDocument(Document? a, Document? b)
    {
        if (a is null || b is null)
        {
            return a is null && b is null;
        }

        return a.IsValidObject && b.IsValidObject && a.Equals(b);
    }

    /// <summary>
    /// Returns the first non-template 3D view the collector yields, or null when the project has
    /// none.
    /// </summary>
    private static View3D? FindDefaultView3D(Document doc)
    {
        using var collector = new FilteredElementCollector(doc);
        return collector.OfClass(typeof(View3D))
            .Cast<View3D>()
            .FirstOrDefault(v => !v.IsTemplate);
    }

    private void QueueExport()
    {
        // Repeated clicks while an export is already queued are ignored.
        if (_pendingAction != PendingAction.None)
        {
            return;
        }

        // With no open document the stage stays as it is and only re-renders.
        if (_uiApp?.ActiveUIDocument is null)
        {
            ApplyCurrentStage();
            return;
        }

        if (string.IsNullOrEmpty(PreferencesManager.GetApiKey()))
        {
            SetStage(PaletteStage.SignedOut);
            return;
        }

        _exportingSubText = string.Empty;
        _pendingAction = PendingAction.StartExport;
        SetStage(PaletteStage.Exporting);
        Wake();
    }

    private void BeginExport()
    {
        var uiDoc = _uiApp?.ActiveUIDocument;
        var doc = uiDoc?.Document;
        if (doc is null || uiDoc is null)
        {
            ShowFailure(UploadFailureKind.BadRequest, "No active document.");
            return;
        }

        var apiKey = PreferencesManager.GetApiKey();
        if (string.IsNullOrEmpty(apiKey))
        {
            ShowFailure(UploadFailureKind.Unauthorized, "Not linked.");
            return;
        }

        // Clears the previous banner and flushes the panel before the build, which can keep the
        // thread busy for a long time.
        ClearResultBanner();

        _panel?.FlushRender();

        try
        {
            // The job is built synchronously here, including image capture or the full GLB build,
            // before anything goes to the thread pool.
            var job = _selectedRadio switch
            {
                ExportRadioId.Image => BuildImageJob(doc, apiKey),
                ExportRadioId.Selected => BuildModel3dJob(doc, uiDoc, ExportScope.Selected, apiKey),
                ExportRadioId.Visible => BuildModel3dJob(doc, uiDoc, ExportScope.Visible, apiKey),
                _ => throw new InvalidOperationException($"Unhandled radio {_selectedRadio}.")
            };

            _activeJob = job;
            _lastRenderedUploadPhase = job.Phase;
            // From here on the job signals phase changes through Wake, and Pump re-renders when
            // the phase moves.
            job.OnPhaseChanged = Wake;

            // The upload runs on the thread pool. Its continuation wakes the UI thread so Pump can
            // see job.Done and consume the result.
            _ = Task.Run(() => UploadPipeline.RunAsync(job))
                .ContinueWith(_ => Wake(), TaskScheduler.Default);

            SetStage(PaletteStage.Uploading);
        }
        catch (OperationCanceledException)
        {
            Log.Info("Export cancelled before upload.");
            TransitionToReadyOrSignedOut();
        }
        catch (Exception ex)
        {
            Log.Error("Export build failed", ex);
            ShowFailure(UploadFailureKind.BadRequest, ex.Message);
        }
    }

    private UploadJob BuildImageJob(Document doc, string apiKey)
    {
        if (doc.ActiveView is not View3D view3d)
        {
            throw new InvalidOperationException("Image scope requires an active 3D view.");
        }

        return new UploadJob
        {
            Kind = ExportKind.Image,
            ApiKey = apiKey,
            DisplayNameFallback = ResolveDisplayName(doc),
            ImageBase64 = ImageCaptureService.CaptureViewAsBase64(doc, view3d),
            Identity = IdentityFor(doc),
            HostVersion = _uiApp?.Application.VersionNumber ?? string.Empty
        };
    }

    private UploadJob BuildModel3dJob(Document doc, UIDocument uidoc, ExportScope scope, string apiKey)
    {
        if (doc.ActiveView is not View3D sourceView)
        {
            throw new InvalidOperationException("3D scope requires an active 3D view.");
        }

        var identity = IdentityFor(doc);
        var prefs = PreferencesManager.Read();

        // Captured before the GLB build. A failed capture only leaves the thumbnail null.
        var thumbnail = TryCaptureThumbnail(doc, sourceView);

        var exportRequest = new GlbExportRequest
        {
            Document = doc,
            Scope = scope,
            SourceView = sourceView,
            SelectedElementIds = scope == ExportScope.Selected
                ? uidoc.Selection.GetElementIds().ToList()
                : null,
            WebpQuality = prefs.WebpQuality
        };

        var job = new UploadJob
        {
            Kind = ExportKind.Model3d,
            ApiKey = apiKey,
            DisplayNameFallback = ResolveDisplayName(doc),
            Identity = identity,
            ThumbnailDataUrl = thumbnail,
            Scope3d = scope,
            HostVersion = _uiApp?.Application.VersionNumber ?? string.Empty,
            Phase = UploadPhase.BuildingGlb
        };

        // Progress reports from the build reach the panel through BuildProgressSink while this
        // call blocks.
        job.GlbBytes = GlbExportService.Build(exportRequest, new BuildProgressSink(this), job.CancellationToken);
        return job;
    }

    private static string? TryCaptureThumbnail(Document doc, View3D view3d)
    {
        try
        {
            return ImageCaptureService.CaptureViewAsBase64(doc, view3d);
        }
        catch (Exception ex)
        {
            // Best-effort; a bad thumbnail does not fail the GLB export.
            Log.Warn($"Thumbnail capture failed (best-effort, ignored): {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private static string ResolveDisplayName(Document doc)
    {
        var title = doc.Title;
        if (!string.IsNullOrEmpty(title))
        {
            return title;
        }

        return Constants.ExportName;
    }

    /// <summary>
    /// Recomputes when a different document is active or when the same document's PathName changes,
    /// for example after a save to a new path. Otherwise it returns the cached value.
    /// </summary>
    private ModelIdentityResult IdentityFor(Document doc)
    {
        var path = doc.PathName ?? string.Empty;
        if (!IsSameDocument(doc, _identityDoc) || !string.Equals(path, _identityPath, StringComparison.Ordinal))
        {
            _identityDoc = doc;
            _identityPath = path;
            _identity = ModelIdentity.ComputeForCurrentProject(doc);
        }

        return _identity!.Value;
    }

    private void ConsumeCompletedJob(UploadJob job)
    {
        var result = job.Result;
        _activeJob = null;
        // The job's token source is disposed as soon as the job is consumed, since the job is
        // finished.
        job.Cts.Dispose();

        if (result is null)
        {
            ShowFailure(UploadFailureKind.BadResponse, "No result.");
            return;
        }

        if (result.Success)
        {
            // An empty asset name from the server falls back to the document title, or to
            // Constants.ExportName when the title is empty.
            _lastSuccessAssetName = string.IsNullOrEmpty(result.AssetName)
                ? job.DisplayNameFallback
                : result.AssetName;
            PersistSuccess(job, result);

            _bannerShowing = true;
            _bannerKind = job.Kind;
            _bannerHeadline = StageViews.BannerHeadlineFor(
                job.Kind, result.RecoveredFromConflict, _lastSuccessAssetName, result.VersionNumber);
            _bannerWebUrl = result.WebUrl;
            _bannerDoc = _uiApp?.ActiveUIDocument?.Document;

            _sessionUnauthorized = false;
            // When the stage was already Ready, SetStage does nothing, so the explicit render
            // makes sure the new banner appears.
            SetStage(PaletteStage.Ready);
            if (_stage == PaletteStage.Ready)
            {
                ApplyCurrentStage();
            }

            return;
        }

        // An unauthorized upload goes to SignedOut instead of Failure, and the SignedOut view is
        // told the session was rejected.
        if (result.FailureKind == UploadFailureKind.Unauthorized)
        {
            _sessionUnauthorized = true;
            SetStage(PaletteStage.SignedOut);
            return;
        }

        if (result.FailureKind == UploadFailureKind.NotFound)
        {
            // NotFound forgets the remembered asset. Clearing the source hash also makes
            // KnownPriorAsset false in later snapshots.
            PreferencesManager.Update(p => p with
            {
                LastAssetIdUtf8 = string.Empty,
                LastAssetVersion = -1,
                LastAssetSourceHash = string.Empty
            });
        }

        ShowFailure(result.FailureKind, result.FailureMessage);
    }

    private void ShowFailure(UploadFailureKind kind, string message)
    {
        // The raw message only goes to the log. The user sees the generic text for the failure
        // kind.
        if (!string.IsNullOrEmpty(message))
        {
            Log.Warn($"Export failed ({kind}): {message}");
        }

        _lastFailureCopy = StageViews.FailureCopyFor(kind);
        SetStage(PaletteStage.Failure);
    }

    private static void PersistSelectedScope(ExportRadioId radio)
    {
        // The Image radio still stores Visible as the 3D scope, so switching back to 3D defaults
        // to Visible.
        var kind = radio == ExportRadioId.Image ? ExportKind.Image : ExportKind.Model3d;
        var scope = radio switch
        {
            ExportRadioId.Selected => ExportScope.Selected,
            ExportRadioId.Visible => ExportScope.Visible,
            _ => ExportScope.Visible,
        };

        PreferencesManager.Update(p => p with
        {
            LastExportKind = kind,
            Last3dExportScope = scope
        });
    }

    private static void PersistSuccess(UploadJob job, UploadResult result)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        PreferencesManager.Update(p => p with
        {
            LastExportSuccessAt = now,
            LastExportKind = job.Kind,
            LastAssetIdUtf8 = result.AssetId,
            LastAssetNameUtf8 = result.AssetName,
            LastAssetVersion = result.VersionNumber,
            LastAssetSourceHash = job.Kind == ExportKind.Model3d ? job.Identity?.SourceFileHash ?? string.Empty : p.LastAssetSourceHash
        });
    }

    /// <summary>
    /// The reverse of PersistSelectedScope: an Image kind restores Image, otherwise the stored 3D
    /// scope chooses between Selected and Visible.
    /// </summary>
    private static ExportRadioId RadioFromPrefs(DaltedorPreferences prefs)
    {
        if (prefs.LastExportKind == ExportKind.Image)
        {
            return ExportRadioId.Image;
        }

        return prefs.Last3dExportScope == ExportScope.Selected
            ? ExportRadioId.Selected
            : ExportRadioId.Visible;
    }
}
