/*
 * Checks the mod entry's callbacks through the harness's Mod. Repeated enabling installs one
 * Harmony prefix on scnGame.Play, and repeated disabling plus unloading removes it. The settings
 * panel draws its lines in the game's or the system's language. A toggle click applies at once,
 * while only OnSaveGUI persists it.
 */
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class ModEntryTests : ModHarness
{
    /// <summary>
    /// Counts prefixes from every Harmony owner on scnGame.Play; a method never patched has no
    /// patch info, which counts as 0.
    /// </summary>
    private static int PrefixesOnPlay() =>
        Harmony.GetPatchInfo(AccessTools.Method(typeof(scnGame), "Play"))?.Prefixes.Count ?? 0;

    [Fact]
    public void Enable_installs_the_patches_and_disable_removes_them_once()
    {
        Assert.True(Mod.OnToggle(Mod, true));
        // The second enable must not patch again, so exactly one prefix is expected.
        Assert.True(Mod.OnToggle(Mod, true));
        Assert.Equal(1, PrefixesOnPlay());
        Assert.Equal("状态：无轨录制模式未开启", Status);

        Assert.True(Mod.OnToggle(Mod, false));
        Assert.True(Mod.OnToggle(Mod, false));
        Assert.True(Mod.OnUnload(Mod));
        // After a double disable and an unload, no prefix of any owner may remain.
        Assert.Equal(0, PrefixesOnPlay());
        Assert.Equal("状态：Mod 未启用", Status);
    }

    [Fact]
    public void Panel_draws_the_toggle_and_a_change_applies_at_once()
    {
        Mod.OnToggle(Mod, true);
        Assert.Equal(new[] { "No Tiles Any More", "作者：Example_Author", "[ ] No-Tiles Recording Mode" }, Draw().Take(3));

        ClickToggle();

        Assert.Contains("[x] No-Tiles Recording Mode", Draw());
        Assert.Equal("状态：等待谱面加载", Status);
        // The click takes effect without writing Settings.xml; writing is left to OnSaveGUI, as
        // the last test shows.
        Assert.False(File.Exists(Path.Combine(Folder, "Settings.xml")));
    }

    [Fact]
    public void Panel_language_follows_the_game_and_falls_back_to_the_system_language()
    {
        CultureInfo culture = CultureInfo.CurrentUICulture;
        try
        {
            RDString.language = SystemLanguage.ChineseSimplified;
            Assert.Contains("[ ] 无轨录制模式", Draw());

            // With no game language set, the UI culture decides: zh-TW still gives the simplified
            // Chinese label, and fr-FR gives English.
            RDString.language = null;
            CultureInfo.CurrentUICulture = new CultureInfo("zh-TW");
            Assert.Contains("[ ] 无轨录制模式", Draw());
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            Assert.Contains("[ ] No-Tiles Recording Mode", Draw());
        }
        finally
        {
            // The culture is put back even when an assertion fails, so later tests see the
            // original one.
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Fact]
    public void Settings_written_by_OnSaveGUI_are_what_the_next_Load_reads()
    {
        ClickToggle();
        // Reloading right after a click reads the off state back, because the click alone saved
        // nothing.
        Load();
        Assert.Contains("[ ] No-Tiles Recording Mode", Draw());

        ClickToggle();
        Mod.OnSaveGUI(Mod);
        Load();
        Assert.Contains("[x] No-Tiles Recording Mode", Draw());
    }
}
