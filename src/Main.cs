/*
 * Wires the mod into the mod manager's lifecycle. Load stores the entry, loads settings and
 * registers the toggle, GUI, save, update and unload callbacks. Enabling clears diagnostics,
 * removes any patches under this mod's id, applies patches through a PatchInstaller and starts a
 * RecordingModeCoordinator; disabling tears these down in a fixed order. Game-side hooks reach the
 * coordinator through the static forwarding methods, each of which does nothing while no
 * coordinator exists. The gating properties combine the enabled flag, the saved recording setting
 * and the coordinator's own state.
 */
using System;
using HarmonyLib;
using NoTilesAnyMore.Diagnostics;
using NoTilesAnyMore.Patches;
using NoTilesAnyMore.Runtime;
using NoTilesAnyMore.UI;
using UnityEngine;
using UnityModManagerNet;

namespace NoTilesAnyMore
{
    public static class Main
    {
        internal const string Version = "1.0.1";

        private static Harmony harmony;
        private static PatchInstaller patchInstaller;
        private static RecordingModeCoordinator coordinator;
        private static bool enabled;

        public static UnityModManager.ModEntry Mod { get; private set; }
        public static Settings Settings { get; private set; } = new Settings();
        internal static CompatibilityDiagnostics Diagnostics { get; } = new CompatibilityDiagnostics();

        internal static bool IsEnabled => enabled;
        /// <summary>
        /// This reflects only the user's request. Activation also needs a live coordinator that
        /// reports it can activate, which is what IsRecordingActivationAllowed checks.
        /// </summary>
        internal static bool IsRecordingRequested => enabled && Settings.NoTilesRecordingMode;
        internal static bool IsRecordingActivationAllowed => IsRecordingRequested && coordinator != null && coordinator.CanActivate;
        internal static bool IsScoreProtectionActive => enabled && coordinator != null && coordinator.ProtectsCurrentRun;
        /// <summary>
        /// When no coordinator exists, either before the first enable or after a disable, this
        /// falls back to a fixed not-enabled text.
        /// </summary>
        internal static string StatusText => coordinator?.StatusText ?? "Mod 未启用";

        public static bool Load(UnityModManager.ModEntry modEntry)
        {
            Mod = modEntry;
            Settings = Settings.Load(modEntry);
            // The Harmony instance is keyed by the mod id, which Enable and Disable also pass to
            // UnpatchAll so that only this mod's patches are removed.
            harmony = new Harmony(modEntry.Info.Id);

            modEntry.OnToggle = OnToggle;
            modEntry.OnGUI = OnGUI;
            modEntry.OnSaveGUI = OnSaveGUI;
            modEntry.OnUpdate = OnUpdate;
            modEntry.OnUnload = OnUnload;
            modEntry.Logger.Log($"No Tiles Any More v{Version} loaded; game files are never modified or deployed by this build.");
            return true;
        }

        private static bool OnToggle(UnityModManager.ModEntry modEntry, bool value)
        {
            return value ? Enable(modEntry) : Disable("UMM toggle");
        }

        private static bool Enable(UnityModManager.ModEntry modEntry)
        {
            // Repeated enables return early so the patches are not applied twice.
            if (enabled)
                return true;

            // This is set before the try block so that a failure below still gets past Disable's
            // early-return guard and cleans up whatever was already created.
            enabled = true;
            Diagnostics.Clear();

            try
            {
                Harmony activeHarmony = harmony ?? (harmony = new Harmony(modEntry.Info.Id));
                // Patches left under this mod's id are removed before applying, so a previous
                // partial enable cannot leave duplicates behind.
                activeHarmony.UnpatchAll(modEntry.Info.Id);
                patchInstaller = new PatchInstaller(activeHarmony, Diagnostics);
                patchInstaller.ApplyAll();

                coordinator = new RecordingModeCoordinator(Diagnostics);
                coordinator.Start();

                modEntry.Logger.Log("No Tiles Any More enabled; runtime coordinator and validated patches are active.");
                return true;
            }
            catch (Exception ex)
            {
                modEntry.Logger.Error("Enable failed: " + ex);
                // Disable's result is ignored here; returning false reports the failed toggle to
                // the mod manager.
                Disable("enable failure");
                return false;
            }
        }

        private static bool Disable(string reason)
        {
            bool cleanupSucceeded = true;

            // There is nothing to undo here: the mod is already disabled and has no coordinator or
            // installer, for example on an unload that follows a toggle-off.
            if (!enabled && coordinator == null && patchInstaller == null)
                return true;

            // The flag is cleared first so that IsRecordingRequested and IsScoreProtectionActive
            // read false while cleanup runs.
            enabled = false;

            // The order matters. The coordinator restores modified runtime state while the patches
            // are still installed, then the native rows are removed, then the patches and caches.
            // Because &= does not short-circuit, every step runs even after an earlier one fails.
            cleanupSucceeded &= TryCleanup("stop and restore coordinator", () => coordinator?.StopAndRestore(reason));
            cleanupSucceeded &= TryCleanup("remove native settings rows", NativeSettingsIntegration.RemoveAll);
            cleanupSucceeded &= TryCleanup("unpatch Harmony", () =>
            {
                if (harmony != null && Mod != null)
                    harmony.UnpatchAll(Mod.Info.Id);
            });
            cleanupSucceeded &= TryCleanup("clear patch caches", () => patchInstaller?.Clear());
            cleanupSucceeded &= TryCleanup("clear native settings caches", NativeSettingsIntegration.Clear);

            // Both are dropped whether or not cleanup succeeded, so the next Enable starts from
            // new instances.
            coordinator = null;
            patchInstaller = null;

            if (cleanupSucceeded)
                Mod?.Logger.Log("No Tiles Any More disabled; modified runtime state was restored before patches were removed.");
            else
                Mod?.Logger.Warning("No Tiles Any More disabled after best-effort cleanup; review preceding errors because at least one cleanup step failed.");

            // This always reports success; cleanup failures are only logged.
            return true;
        }

        private static bool OnUnload(UnityModManager.ModEntry modEntry)
        {
            return Disable("UMM unload");
        }

        private static void OnUpdate(UnityModManager.ModEntry modEntry, float deltaTime)
        {
            coordinator?.Update(deltaTime);
        }

        private static void OnGUI(UnityModManager.ModEntry modEntry)
        {
            Settings.DrawGUI(modEntry);
        }

        private static void OnSaveGUI(UnityModManager.ModEntry modEntry)
        {
            Settings.Save(modEntry);
            NotifySettingsChanged();
        }

        internal static void SetRecordingModeFromUi(bool value, bool saveImmediately)
        {
            // The change is computed before assigning, so the coordinator is notified only on a
            // real change, while the native rows are refreshed either way.
            bool changed = Settings.NoTilesRecordingMode != value;
            Settings.NoTilesRecordingMode = value;
            // Saving needs the mod entry, so before Load has run the value is kept only in memory.
            if (saveImmediately && Mod != null)
                Settings.Save(Mod);

            if (changed)
                NotifySettingsChanged();

            NativeSettingsIntegration.RefreshAll();
        }

        internal static void NotifySettingsChanged()
        {
            coordinator?.OnSettingsChanged();
        }

        internal static void BeforeLevelPlay(int sequenceId)
        {
            coordinator?.BeforeLevelPlay(sequenceId);
        }

        internal static void AfterLevelPlay()
        {
            coordinator?.RequestVisualRefresh("level play");
        }

        internal static void OnControllerAwake(scrController controller)
        {
            coordinator?.OnControllerAwake(controller);
        }

        internal static void OnEditorReturnedToEditMode()
        {
            coordinator?.OnEditorReturnedToEditMode();
        }

        internal static void RequestVisualRefresh(string source)
        {
            coordinator?.RequestVisualRefresh(source);
        }

        internal static void ReassertCachedHud()
        {
            coordinator?.ReassertCachedHud();
        }

        internal static void Log(string message)
        {
            Mod?.Logger.Log(message);
        }

        internal static void Warn(string message)
        {
            Mod?.Logger.Warning(message);
        }

        internal static void Error(string message)
        {
            Mod?.Logger.Error(message);
        }

        /// <summary>
        /// Runs one cleanup step and logs its exception instead of throwing it, so that Disable can
        /// go on with the remaining steps.
        /// </summary>
        private static bool TryCleanup(string operation, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                Mod?.Logger.Error($"Failed to {operation}: {ex}");
                return false;
            }
        }
    }
}
