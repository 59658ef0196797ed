using System;
using System.Reflection;
using HarmonyLib;
using NoTilesAnyMore.Diagnostics;
using NoTilesAnyMore.UI;

namespace NoTilesAnyMore.Patches
{
    /// <summary>
    /// Resolves every patch target with AccessTools, patches it, and records in the diagnostics
    /// which groups are ready; each missing target is warned about. A group counts as ready only
    /// when every one of its targets is installed.
    /// </summary>
    internal sealed class PatchInstaller
    {
        private readonly Harmony harmony;
        private readonly CompatibilityDiagnostics diagnostics;

        public PatchInstaller(Harmony harmony, CompatibilityDiagnostics diagnostics)
        {
            this.harmony = harmony;
            this.diagnostics = diagnostics;
        }

        public void ApplyAll()
        {
            // Each group uses & rather than &&, so every target is tried and recorded.
            Type lifecycle = typeof(GameplayLifecyclePatches);
            diagnostics.LifecycleReady =
                Patch(typeof(scrController), "Awake", Type.EmptyTypes, lifecycle, null, "ControllerAwakePostfix")
                & Patch(typeof(scnGame), "Play", new[] { typeof(int) }, lifecycle, "LevelPlayPrefix", "LevelPlayPostfix")
                & Patch(typeof(scrController), "Start_Rewind", new[] { typeof(int) }, lifecycle, "StartRewindPrefix", null)
                & Patch(typeof(scnEditor), "SwitchToEditMode", Type.EmptyTypes, lifecycle, null, "EditorSwitchToEditModePostfix");

            // A missing visual hook is only warned about; the periodic rescan still covers it.
            Patch(typeof(scrLevelMaker), "MakeLevel", Type.EmptyTypes, lifecycle, null, "VisualRefreshPostfix");
            Patch(typeof(scrController), "TogglePauseGame", Type.EmptyTypes, lifecycle, null, "CachedHudPostfix");
            Patch(typeof(scrController), "WaitForStartCo", Type.EmptyTypes, lifecycle, null, "WaitForStartPostfix");

            Type score = typeof(ScoreProtectionPatches);
            diagnostics.ScoreProtectionReady =
                Patch(typeof(Persistence), "SetPercentCompletion", null, score, "SkipWhileProtectedPrefix", null)
                & Patch(typeof(Persistence), "SetBestPercentAccuracy", null, score, "SkipWhileProtectedPrefix", null);

            Type native = typeof(NativeSettingsIntegration);
            bool nativeHooks =
                Patch(typeof(SettingsMenu), "GenerateSettings", Type.EmptyTypes, native, null, "GenerateSettingsPostfix")
                & Patch(typeof(SettingsMenu), "UpdateSetting", new[] { typeof(PauseSettingButton), typeof(SettingsMenu.Interaction) }, native, "UpdateSettingPrefix", null)
                & Patch(typeof(SettingsMenu), "Show", Type.EmptyTypes, native, null, "ShowPostfix")
                & Patch(typeof(PauseSettingButton), "GetDescription", Type.EmptyTypes, native, null, "DescriptionPostfix");
            // Without every hook and field the native row stays off; the UMM panel still works.
            if (nativeHooks && NativeSettingsIntegration.Initialize(out _))
                NativeSettingsIntegration.Activate();
            else
                NativeSettingsIntegration.Deactivate();
        }

        /// <summary>
        /// The installer keeps nothing between calls: Harmony holds the patches, and Main removes
        /// them with UnpatchAll.
        /// </summary>
        public void Clear()
        {
        }

        private bool Patch(Type type, string method, Type[] parameters, Type patchType, string prefix, string postfix)
        {
            try
            {
                MethodInfo original = AccessTools.Method(type, method, parameters);
                if (original == null)
                    throw new MissingMethodException(type.FullName, method);
                harmony.Patch(original, Hook(patchType, prefix), Hook(patchType, postfix));
                return true;
            }
            catch (Exception exception)
            {
                Main.Warn("Patch target not installed: " + type.Name + "." + method + " (" + exception.Message + ")");
                return false;
            }
        }

        private static HarmonyMethod Hook(Type patchType, string name)
        {
            return name == null ? null : new HarmonyMethod(AccessTools.Method(patchType, name));
        }
    }
}
