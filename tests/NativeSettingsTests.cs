/*
 * Drives the game's SettingsMenu to check the row the mod adds to tab 0 under RowName. The row
 * shows a label and an On/Off value in the game language, and activating it flips the mod's
 * setting and saves it at once. Regenerating or reshowing the menu never duplicates the row, and
 * disabling the mod destroys it. A game row that happens to carry the same name is never taken
 * over.
 */
using UnityEngine;
using Xunit;

public class NativeSettingsTests : ModHarness
{
    private const string RowName = "NoTilesAnyMore.NoTilesRecordingMode";
    private readonly SettingsMenu menu;

    public NativeSettingsTests()
    {
        // xUnit builds a new instance per test, so each test gets its own menu GameObject.
        menu = new GameObject("SettingsMenu").AddComponent<SettingsMenu>();
    }

    /// <summary>
    /// Matches by name only, so a foreign row renamed to RowName is counted as well.
    /// </summary>
    private List<PauseSettingButton> RowsNamed() => menu.TabRows(0).Where(row => row.name == RowName).ToList();

    [Fact]
    public void Row_in_the_general_tab_flips_and_saves_the_setting()
    {
        Mod.OnToggle(Mod, true);
        menu.Show();
        PauseSettingButton row = Assert.Single(RowsNamed());
        Assert.Equal("No-Tiles Recording Mode", row.label.text);
        Assert.Equal("Off", row.valueLabel.text);

        // Selects the row by its found index, so the test does not depend on where the mod inserts
        // it.
        menu.SelectRow(0, menu.TabRows(0).IndexOf(row));
        Assert.StartsWith("Uses the game's built-in autoplay", menu.description);
        menu.ActivateSelected();

        Assert.Equal("On", row.valueLabel.text);
        Assert.Contains("[x] No-Tiles Recording Mode", Draw());
        // Unlike a click in the mod's own panel, activating the menu row writes Settings.xml at
        // once.
        Assert.Contains("<NoTilesRecordingMode>true</NoTilesRecordingMode>", File.ReadAllText(Path.Combine(Folder, "Settings.xml")));

        Mod.OnToggle(Mod, false);
        Assert.Empty(RowsNamed());
        // == is used rather than Assert.Null because a destroyed Unity object compares equal to
        // null while the reference itself is not null.
        Assert.True(row == null);
    }

    [Fact]
    public void Generating_or_showing_the_menu_again_adds_no_second_row()
    {
        Mod.OnToggle(Mod, true);
        menu.Show();
        menu.GenerateSettings();
        menu.Show();

        Assert.Single(RowsNamed());
        // The tab total must also stay at 3, which would catch a duplicate under another name.
        Assert.Equal(3, menu.TabRows(0).Count);
    }

    [Fact]
    public void A_same_named_row_the_mod_did_not_make_is_left_to_the_game()
    {
        menu.Show();
        PauseSettingButton foreign = menu.TabRows(0)[0];
        // Renaming a game row before the mod is enabled creates the name clash; the mod must then
        // add no row of its own.
        foreign.name = RowName;
        Mod.OnToggle(Mod, true);
        menu.Show();

        Assert.Same(foreign, Assert.Single(RowsNamed()));
        menu.SelectRow(0, 0);
        menu.ActivateSelected();
        Assert.Equal("On", foreign.valueLabel.text);
        // Only the foreign row's own value flipped; the mod's setting stays off.
        Assert.Contains("[ ] No-Tiles Recording Mode", Draw());

        Mod.OnToggle(Mod, false);
        // Disabling must neither destroy nor move the foreign row.
        Assert.True(foreign != null);
        Assert.Same(foreign, menu.TabRows(0)[0]);
    }

    [Fact]
    public void Labels_follow_the_game_language()
    {
        RDString.language = SystemLanguage.Chinese;
        Mod.OnToggle(Mod, true);
        menu.Show();

        PauseSettingButton row = Assert.Single(RowsNamed());
        Assert.Equal("无轨录制模式", row.label.text);
        Assert.Equal("关", row.valueLabel.text);
    }
}
