/*
 * Applies a recording mode and later undoes it. While a setting is on and a playable context can
 * be found, it takes over built-in autoplay and the analytics counters and hides renderers and
 * canvases. It gives all of them back when the setting turns off, the context ends, a scene
 * boundary occurs, StopAndRestore runs or a fault occurs. Update is the polling path: it checks
 * the setting, patch readiness and the context, reasserts the applied state and rescans visuals at
 * most every 0.2 seconds. Game hooks open a five-second preparation window so the mode is applied
 * before a context exists. Start must run first; most entry points return early until then.
 */
using System;
using NoTilesAnyMore.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NoTilesAnyMore.Runtime
{
    /// <summary>
    /// Owns the recording-mode visual lifetime.
    /// </summary>
    internal sealed class RecordingModeCoordinator
    {
        /// <summary>
        /// Minimum gap between full visual rescans; Update reasserts the cached suppression on the
        /// frames in between.
        /// </summary>
        private const float RescanIntervalSeconds = 0.2f;
        /// <summary>
        /// Length of the preparation window. For example, a play starting at unscaledTime 10 keeps
        /// the mode applied without a context until 15.
        /// </summary>
        private const float PreparationGraceSeconds = 5f;

        private readonly AutoPlayController autoPlay = new AutoPlayController();
        private readonly AnalyticsSnapshot analytics = new AnalyticsSnapshot();
        private readonly VisualSuppressionRegistry visuals = new VisualSuppressionRegistry();
        private readonly CompatibilityDiagnostics diagnostics;

        private bool running;
        private bool subscribed;
        /// <summary>
        /// True between the first AcquireAppliedMode and the next RestoreAppliedMode, so autoplay
        /// and analytics are acquired only once per applied period.
        /// </summary>
        private bool modeApplied;
        /// <summary>
        /// Surfaced as ProtectsCurrentRun. It is set whenever the mode is applied for a run and
        /// stays set while the controller still reports a game world.
        /// </summary>
        private bool runTainted;
        private bool preparing;
        /// <summary>
        /// Makes the active summary log fire once per applied period; acquiring and restoring both
        /// reset it.
        /// </summary>
        private bool activeStateLogged;
        private float preparationDeadline;
        private float nextRescanTime;
        /// <summary>
        /// Starts at 1 in Start and goes up at each scene boundary, then is handed to
        /// visuals.BeginGeneration.
        /// </summary>
        private int sceneGeneration;
        /// <summary>
        /// Kept so Fault can tell a repeated identical fault from a new one and log only the new
        /// one.
        /// </summary>
        private string faultDetail = string.Empty;

        private RecordingModeState state;

        public RecordingModeCoordinator(CompatibilityDiagnostics diagnostics)
        {
            this.diagnostics = diagnostics;
        }

        public bool ModeApplied { get { return modeApplied; } }
        public bool ProtectsCurrentRun { get { return runTainted; } }
        public bool CanActivate
        {
            get
            {
                // Does not consult the recording setting, only whether it is running, not faulted
                // and patched.
                return running
                    && state != RecordingModeState.Faulted
                    && RequiredPatchesReady();
            }
        }

        public string StatusText
        {
            get
            {
                // Faulted is checked first, so the fault detail shows even when the setting is
                // off.
                if (state == RecordingModeState.Faulted)
                    return "当前游戏版本不兼容：" + faultDetail;

                if (!Main.Settings.NoTilesRecordingMode)
                    return runTainted
                        ? "模式已关闭；当前运行仍受成绩保护"
                        : "无轨录制模式未开启";

                switch (state)
                {
                    case RecordingModeState.WaitingForPlayableContext:
                        return "等待谱面加载";
                    case RecordingModeState.Applying:
                        return "正在应用无轨录制模式";
                    case RecordingModeState.Active:
                        return "无轨录制模式已生效";
                    case RecordingModeState.Restoring:
                        return "正在恢复";
                    case RecordingModeState.Disabled:
                        return "当前未播放谱面";
                    default:
                        return state.ToString();
                }
            }
        }

        /// <summary>
        /// Safe to call twice. OnSettingsChanged runs one Update at once with the rescan timer
        /// zeroed, so an active context is suppressed immediately.
        /// </summary>
        public void Start()
        {
            if (running)
                return;

            running = true;
            sceneGeneration = 1;
            visuals.BeginGeneration(sceneGeneration);
            SubscribeSceneEvents();
            SetState(Main.Settings.NoTilesRecordingMode
                ? RecordingModeState.WaitingForPlayableContext
                : RecordingModeState.Disabled);
            OnSettingsChanged();
        }

        public void Update(float deltaTime)
        {
            if (!running)
                return;

            try
            {
                // The context is looked up once per tick and shared by every branch below.
                bool hasContext = PlayableContextLocator.TryGet(out PlayableContext context);

                // This branch comes before the Faulted check, so turning the setting off replaces
                // Faulted with Disabled and a later re-enable starts clean.
                if (!Main.Settings.NoTilesRecordingMode)
                {
                    if (modeApplied) RestoreAppliedMode("setting disabled");
                    preparing = false;
                    // Taint is kept while the controller still reports a game world, even if no
                    // context is found.
                    if (!hasContext && !ShouldRetainRunTaint())
                        runTainted = false;
                    SetState(RecordingModeState.Disabled);
                    return;
                }

                if (state == RecordingModeState.Faulted)
                    return;

                // Readiness is rechecked every tick; losing it faults, which restores everything.
                if (!RequiredPatchesReady())
                {
                    Fault("关键生命周期或成绩保护补丁未完整安装");
                    return;
                }

                if (!hasContext)
                {
                    // Trace: BeforeLevelPlay at 10.0, no context at 14.9 keeps Applying; at 15.1
                    // it restores and waits.
                    if (preparing && Time.unscaledTime <= preparationDeadline)
                    {
                        AcquireAppliedMode();
                        autoPlay.Reassert();
                        SetState(RecordingModeState.Applying);
                        return;
                    }

                    preparing = false;
                    if (modeApplied) RestoreAppliedMode("playable context ended");
                    if (!ShouldRetainRunTaint()) runTainted = false;
                    SetState(RecordingModeState.WaitingForPlayableContext);
                    return;
                }

                // A found context ends preparation and marks the run as played under the mode.
                preparing = false;
                runTainted = true;
                AcquireAppliedMode();
                autoPlay.Reassert();
                // Cheap reassertion runs every tick. For example, after a rescan at 3.00, ticks at
                // 3.05 to 3.15 only reassert and the next SuppressAll runs at 3.20.
                visuals.ReassertAll();

                if (Time.unscaledTime >= nextRescanTime)
                {
                    ApplyVisuals(context);
                    nextRescanTime = Time.unscaledTime + RescanIntervalSeconds;
                }

                SetState(RecordingModeState.Active);
                if (!activeStateLogged)
                {
                    activeStateLogged = true;
                    Main.Log(
                        $"Recording mode active: floors={visuals.TrackRendererCount}, " +
                        $"planets={visuals.PlanetRendererCount}, HUD renderers={visuals.HudRendererCount}, " +
                        $"official canvases={visuals.CanvasCount}, built-in autoplay=owned.");
                }
            }
            catch (Exception ex)
            {
                // Any tick exception faults, which restores the mode; later ticks stop at the
                // Faulted check until the setting is turned off.
                Fault("运行时协调失败：" + ex.Message, ex);
            }
        }

        public void OnSettingsChanged()
        {
            // Zeroing the timer forces a full rescan on the next active tick.
            nextRescanTime = 0f;
            if (running)
                Update(0f);
        }

        public void BeforeLevelPlay(int sequenceId)
        {
            if (!running || state == RecordingModeState.Faulted)
                return;

            if (!Main.Settings.NoTilesRecordingMode)
            {
                // With the setting off, only sequence id 0 clears the taint; other ids keep it.
                if (sequenceId == 0)
                    runTainted = false;
                return;
            }

            if (!RequiredPatchesReady())
            {
                Fault("关键生命周期或成绩保护补丁未完整安装");
                return;
            }

            // The mode is applied before any context exists. RequestVisualRefresh then suppresses
            // at once if a context can already be found.
            runTainted = true;
            preparing = true;
            preparationDeadline = Time.unscaledTime + PreparationGraceSeconds;
            SetState(RecordingModeState.Applying);
            AcquireAppliedMode();
            autoPlay.Reassert();
            RequestVisualRefresh("scnGame.Play prefix");
        }

        public void OnControllerAwake(scrController controller)
        {
            if (!running || state == RecordingModeState.Faulted
                || !Main.Settings.NoTilesRecordingMode || !RequiredPatchesReady())
            {
                return;
            }

            // Only a controller with gameworld set opens the window. No state is set and no scan
            // runs here; the zeroed timer makes the next tick scan.
            if (controller != null && controller.gameworld)
            {
                runTainted = true;
                preparing = true;
                preparationDeadline = Time.unscaledTime + PreparationGraceSeconds;
                AcquireAppliedMode();
                autoPlay.Reassert();
                nextRescanTime = 0f;
            }
        }

        public void OnEditorReturnedToEditMode()
        {
            if (!running)
                return;

            preparing = false;
            // Called even when nothing is applied; RestoreAppliedMode still restores visuals and
            // analytics in that case.
            RestoreAppliedMode("editor returned to edit mode");
            runTainted = false;
            SetState(Main.Settings.NoTilesRecordingMode
                ? RecordingModeState.WaitingForPlayableContext
                : RecordingModeState.Disabled);
        }

        public void RequestVisualRefresh(string source)
        {
            // The timer is zeroed before the early return, so even a skipped refresh forces a
            // rescan on the next active tick.
            nextRescanTime = 0f;
            if (!running || state == RecordingModeState.Faulted || !modeApplied)
                return;

            try
            {
                if (PlayableContextLocator.TryGet(out PlayableContext context))
                {
                    ApplyVisuals(context);
                    nextRescanTime = Time.unscaledTime + RescanIntervalSeconds;
                }
            }
            catch (Exception ex)
            {
                Fault($"动态视觉刷新失败（{source}）：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Lighter than RequestVisualRefresh: it reapplies only the cached canvases and never
        /// searches for a context.
        /// </summary>
        public void ReassertCachedHud()
        {
            if (running && modeApplied)
                visuals.ReassertCanvases();
        }

        public void StopAndRestore(string reason)
        {
            // Cleared first so entry points return early during teardown. The finally block still
            // unsubscribes and ends Disabled if restoring throws. There is no running guard, so
            // repeated calls are allowed.
            running = false;
            try
            {
                SetState(RecordingModeState.Restoring);
                RestoreAppliedMode(reason);
            }
            finally
            {
                UnsubscribeSceneEvents();
                runTainted = false;
                preparing = false;
                SetState(RecordingModeState.Disabled);
            }
        }

        private void AcquireAppliedMode()
        {
            // When already applied, only autoplay is reasserted; Acquire runs once, autoplay
            // before analytics.
            if (modeApplied)
            {
                autoPlay.Reassert();
                return;
            }

            autoPlay.Acquire();
            analytics.Acquire();
            modeApplied = true;
            activeStateLogged = false;
        }

        private void ApplyVisuals(PlayableContext context)
        {
            visuals.SuppressAll(context);
        }

        private void RestoreAppliedMode(string reason)
        {
            // When neither the mode nor autoplay is owned, visuals and analytics are still
            // restored, but autoplay is left alone and nothing is logged.
            if (!modeApplied && !autoPlay.Owned)
            {
                TryRestore("editor track ownership", visuals.CaptureCurrentEditorTracksForRestore);
                TryRestore("visual visibility", visuals.RestoreAll);
                TryRestore("analytics counters", analytics.Restore);
                return;
            }

            // Counts are read before any restore step runs, so the log shows the values from
            // before the restore.
            int tracks = visuals.TrackRendererCount;
            int planets = visuals.PlanetRendererCount;
            int hud = visuals.HudRendererCount;
            int canvases = visuals.CanvasCount;

            SetState(RecordingModeState.Restoring);
            // Each step is wrapped separately so one failure does not skip the rest; editor tracks
            // are captured before RestoreAll.
            TryRestore("editor track ownership", visuals.CaptureCurrentEditorTracksForRestore);
            TryRestore("visual visibility", visuals.RestoreAll);
            TryRestore("built-in autoplay", autoPlay.Restore);
            TryRestore("analytics counters", analytics.Restore);
            modeApplied = false;
            activeStateLogged = false;
            Main.Log(
                $"Recording mode restored ({reason}): tracks={tracks}, planets={planets}, " +
                $"HUD renderers={hud}, canvases={canvases}, autoplay=restored.");
        }

        private void Fault(string detail, Exception exception = null)
        {
            // True for a first fault or a changed message, so identical repeats are logged only
            // once.
            bool newlyFaulted = state != RecordingModeState.Faulted || faultDetail != detail;
            faultDetail = detail;
            try
            {
                // The finally block makes Faulted stick even if restoring throws.
                RestoreAppliedMode("fail-open recovery");
            }
            finally
            {
                preparing = false;
                SetState(RecordingModeState.Faulted);
                if (newlyFaulted)
                    Main.Error(exception == null ? detail : detail + Environment.NewLine + exception);
            }
        }

        private void SubscribeSceneEvents()
        {
            // The flag prevents double subscription when Start runs again after a stop.
            if (subscribed)
                return;

            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            subscribed = true;
        }

        private void UnsubscribeSceneEvents()
        {
            if (!subscribed)
                return;

            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            subscribed = false;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            HandleSceneBoundary("scene loaded: " + scene.name);
        }

        private void OnSceneUnloaded(Scene scene)
        {
            HandleSceneBoundary("scene unloaded: " + scene.name);
        }

        private void OnActiveSceneChanged(Scene oldScene, Scene newScene)
        {
            // Events where old and new scenes share a handle are ignored.
            if (oldScene.handle != newScene.handle)
                HandleSceneBoundary("active scene changed: " + oldScene.name + " -> " + newScene.name);
        }

        private void HandleSceneBoundary(string reason)
        {
            // Every boundary restores, clears taint, starts a new visual generation and forces a
            // rescan. Setting the state from the setting also overwrites Faulted.
            RestoreAppliedMode(reason);
            runTainted = false;
            preparing = false;
            sceneGeneration++;
            visuals.BeginGeneration(sceneGeneration);
            nextRescanTime = 0f;
            SetState(Main.Settings.NoTilesRecordingMode
                ? RecordingModeState.WaitingForPlayableContext
                : RecordingModeState.Disabled);
        }

        private static bool ShouldRetainRunTaint()
        {
            try
            {
                return scrController.instance != null && scrController.instance.gameworld;
            }
            catch
            {
                return false;
            }
        }

        private bool RequiredPatchesReady()
        {
            return diagnostics.LifecycleReady && diagnostics.ScoreProtectionReady;
        }

        /// <summary>
        /// Restore failures are logged and swallowed, so callers continue with the next step.
        /// </summary>
        private static void TryRestore(string operation, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Main.Error("Failed to restore " + operation + ": " + ex);
            }
        }

        /// <summary>
        /// The single place where the state is assigned.
        /// </summary>
        private void SetState(RecordingModeState next)
        {
            state = next;
        }
    }
}
