/*
 * Persisted mod settings holding the single recording-mode flag, together with the mod manager
 * panel that edits it. Drawing the panel applies a toggle change at once by notifying Main and
 * refreshing the native settings rows. Writing to disk is left to Save, which Main's save callback
 * invokes. Labels are chosen in Chinese or English based on the game's language flag.
 */
using NoTilesAnyMore.UI;
using UnityEngine;
using UnityModManagerNet;

namespace NoTilesAnyMore
{
    public sealed class Settings : UnityModManager.ModSettings
    {
        public bool NoTilesRecordingMode;

        public void DrawGUI(UnityModManager.ModEntry modEntry)
        {
            GUILayout.Label("No Tiles Any More");
            GUILayout.Label("作者：Example_Author");

            // Immediate-mode GUI code runs on every draw, so the comparison limits notifications
            // to draws where the user actually flipped the toggle.
            bool toggled = GUILayout.Toggle(NoTilesRecordingMode, LocalizedToggleName());
            if (toggled != NoTilesRecordingMode)
            {
                NoTilesRecordingMode = toggled;
                Main.NotifySettingsChanged();
                NativeSettingsIntegration.RefreshAll();
            }

            GUILayout.Space(6f);
            GUILayout.Label(LocalizedDescription());
            GUILayout.Space(6f);
            GUILayout.Label("状态：" + Main.StatusText);
        }

        public override void Save(UnityModManager.ModEntry modEntry)
        {
            Save(this, modEntry);
        }

        public static Settings Load(UnityModManager.ModEntry modEntry)
        {
            // A null result from the base loader falls back to default settings, with recording
            // mode off.
            return UnityModManager.ModSettings.Load<Settings>(modEntry) ?? new Settings();
        }

        internal static string LocalizedToggleName()
        {
            return IsChinese()
                ? "无轨录制模式"
                : "No-Tiles Recording Mode";
        }

        internal static string LocalizedDescription()
        {
            return IsChinese()
                ? "开启后，播放谱面时会自动使用游戏内置自动播放，并隐藏游戏 GUI、轨道和星球，仅保留背景、装饰、镜头与谱面特效。关闭后会恢复原始状态。"
                : "Uses the game's built-in autoplay and hides the native HUD, tiles, and planets while a level is playing. Backgrounds, decorations, camera movement, and chart effects remain active; disabling the mode restores the original state.";
        }

        private static bool IsChinese()
        {
            // Reads the game's language flag first. If reading it throws, the operating system
            // language decides instead, and any of the three Chinese variants counts as Chinese.
            try
            {
                return RDString.isChinese;
            }
            catch
            {
                return Application.systemLanguage == SystemLanguage.Chinese
                    || Application.systemLanguage == SystemLanguage.ChineseSimplified
                    || Application.systemLanguage == SystemLanguage.ChineseTraditional;
            }
        }
    }
}
