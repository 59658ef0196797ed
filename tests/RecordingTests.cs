/*
 * Plays stubbed levels with the mod enabled and its recording mode switched on by the constructor.
 * It then checks autoplay (RDC.auto), hidden visuals, the status line and score saving. Time
 * advances through the harness's Frames, so the timing cases count frames of given lengths. The
 * last test patches Persistence under another Harmony owner to make the mod's own score-protection
 * patch fail.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

public class RecordingTests : ModHarness
{
    /// <summary>
    /// Status prefix shown when the mod faults; tests match it with StartsWith since further text
    /// follows it.
    /// </summary>
    private const string Incompatible = "状态：当前游戏版本不兼容：";

    public RecordingTests()
    {
        Mod.OnToggle(Mod, true);
        // Every test starts with the mode on; tests that need it off click again.
        ClickToggle();
    }

    private void Play(string level)
    {
        Level.Load(level);
        scnGame.instance.Play(0);
        // Five frames give the mod time to apply the mode after the run starts.
        Frames(5);
    }

    [Fact]
    public void Playing_with_the_mode_on_uses_autoplay_and_hides_tiles_planets_and_hud()
    {
        Play("recorded");

        Assert.True(RDC.auto);
        AssertLevelHidden(true);
        Assert.Equal("状态：无轨录制模式已生效", Status);
    }

    [Fact]
    public void Hud_shown_again_by_resume_or_countdown_is_hidden_again_at_once()
    {
        Play("recorded");
        scrController.instance.TogglePauseGame();
        // Pausing and resuming shows the HUD again; it must be hidden again by the time the call
        // returns.
        scrController.instance.TogglePauseGame();
        AssertLevelHidden(true);

        scrController.instance.Start_Rewind(3);
        // A single 0.1 s frame into the rewind countdown must already find everything hidden.
        Level.Frame(0.1f);
        AssertLevelHidden(true);
    }

    [Fact]
    public void New_visuals_are_hidden_on_rebuild_at_once_and_otherwise_by_the_rescan_every_fifth_second()
    {
        Play("recorded");
        // Rebuilding the level must hide its new objects without waiting for a rescan.
        scrLevelMaker.instance.MakeLevel();
        AssertLevelHidden(true);

        // The 0.25 s frame passes a rescan, so the renderer added next is still shown after 0.1 s
        // and hidden only once a second 0.1 s brings the time since that rescan to a fifth of a
        // second.
        Frames(1, 0.25f);
        Renderer added = scrLevelMaker.instance.listFloors[1].gameObject.AddComponent<Renderer>();
        scrLevelMaker.instance.listFloors[1].iconsprite = added;
        Frames(1, 0.1f);
        Assert.False(added.forceRenderingOff);
        Frames(1, 0.1f);
        Assert.True(added.forceRenderingOff);

        // The glow the game hid itself is hidden by the rescan once the game shows it.
        Renderer glow = scrLevelMaker.instance.listFloors[0].topGlow;
        glow.forceRenderingOff = false;
        // Two 0.1 s frames add up to a fifth of a second, so a rescan must have run.
        Frames(2, 0.1f);
        Assert.True(glow.forceRenderingOff);
    }

    [Fact]
    public void Mode_is_kept_through_five_seconds_of_preparation_without_a_level()
    {
        Level.Load("loading");
        // With no floors the level never counts as loaded, so the mod keeps preparing.
        scrLevelMaker.instance.listFloors.Clear();
        scnGame.instance.Play(0);

        // 49 frames stay short of the five-second limit and two more pass it; then autoplay is
        // released and the mod waits for a level again.
        Frames(49);
        Assert.True(RDC.auto);
        Assert.Equal("状态：正在应用无轨录制模式", Status);
        Frames(2);
        Assert.False(RDC.auto);
        Assert.Equal("状态：等待谱面加载", Status);
    }

    [Fact]
    public void Turning_the_mode_off_restores_visuals_autoplay_and_analytics()
    {
        // A known start value lets the test see analytics time grow during the run and return to
        // exactly 7 when the mode goes off.
        Analytics.customLevelsTime = 7f;
        Play("recorded");
        Frames(5);
        Assert.True(Analytics.customLevelsTime > 7f);

        ClickToggle();

        Assert.False(RDC.auto);
        Assert.Equal(7f, Analytics.customLevelsTime);
        AssertLevelHidden(false);
    }

    [Fact]
    public void Turning_the_mode_on_again_hides_everything_again()
    {
        Play("recorded");
        ClickToggle();
        ClickToggle();

        AssertLevelHidden(true);
    }

    [Fact]
    public void Disabling_the_mod_or_a_scene_change_restores_autoplay_and_visuals()
    {
        // Autoplay is on before the run and cleared mid-run; leaving to the menu must restore the
        // value from before the mode (true), not the current one.
        RDC.auto = true;
        Play("recorded");
        RDC.auto = false;
        Frames(1);
        Level.LoadMenu();
        Assert.True(RDC.auto);

        // Here autoplay was off before the run, so disabling the mod must leave it off.
        RDC.auto = false;
        Play("recorded");
        Mod.OnToggle(Mod, false);
        Assert.False(RDC.auto);
        AssertLevelHidden(false);
    }

    [Fact]
    public void Results_of_a_run_played_under_the_mode_are_not_saved()
    {
        Play("protected");
        // Turning the mode off mid-run does not lift protection; the rest of this run still saves
        // nothing.
        ClickToggle();
        PlayToEnd();
        Assert.Equal(0f, Persistence.GetPercentCompletion("protected"));
        Assert.Equal(0f, Persistence.GetBestPercentAccuracy("protected"));
        Assert.Equal("状态：模式已关闭；当前运行仍受成绩保护", Status);

        // A rewind continues the protected run, so its result is still discarded.
        scrController.instance.Start_Rewind(3);
        PlayToEnd();
        Assert.Equal(0f, Persistence.GetPercentCompletion("protected"));

        // A fresh Play(0) starts a new run, which is saved normally.
        scnGame.instance.Play(0);
        PlayToEnd();
        Assert.Equal(100f, Persistence.GetPercentCompletion("protected"));
        Assert.Equal(100f, Persistence.GetBestPercentAccuracy("protected"));
    }

    [Fact]
    public void A_scene_change_ends_protection()
    {
        Play("scene change");
        ClickToggle();
        // Reloading the level counts as a scene change, so the rewound run afterwards is saved.
        Level.Load("scene change");
        scrController.instance.Start_Rewind(3);
        PlayToEnd();

        Assert.Equal(100f, Persistence.GetPercentCompletion("scene change"));
    }

    [Fact]
    public void Editor_hides_only_in_play_mode_outside_strict_editing_and_edit_mode_restores()
    {
        Level.Load("editor", editor: true);
        // Sixty frames in edit mode, and later in a strict-editing preview, must not hide
        // anything.
        Frames(60);
        AssertLevelHidden(false);

        scnEditor.instance.inStrictlyEditingMode = true;
        scnEditor.instance.Preview(0);
        Frames(60);
        AssertLevelHidden(false);

        scnEditor.instance.inStrictlyEditingMode = false;
        scnEditor.instance.Preview(0);
        Frames(5);
        AssertLevelHidden(true);

        scnEditor.instance.SwitchToEditMode();
        Assert.False(RDC.auto);
        AssertLevelHidden(false);
        Assert.Equal("状态：等待谱面加载", Status);
    }

    [Fact]
    public void A_runtime_failure_restores_everything_and_faults()
    {
        Level.Load("broken");
        // A null freeroam list makes the mod's work fail during the run.
        scrLevelMaker.instance.listFreeroam = null;
        scnGame.instance.Play(0);
        Frames(5);

        Assert.StartsWith(Incompatible, Status);
        Assert.False(RDC.auto);
        AssertLevelHidden(false);
    }

    /// <summary>
    /// Lets the transpiler succeed while the other owner installs it and fail only while the mod is
    /// being enabled.
    /// </summary>
    private static bool transpilerFails;

    /// <summary>
    /// Harmony rebuilds a method from all its patches whenever one is added, so this transpiler
    /// runs again, and throws, when the mod patches the same method.
    /// </summary>
    private static IEnumerable<CodeInstruction> FailingTranspiler(IEnumerable<CodeInstruction> code) =>
        transpilerFails ? throw new InvalidOperationException("another mod's transpiler failed") : code;

    [Fact]
    public void A_score_protection_patch_that_cannot_be_installed_keeps_the_mode_off()
    {
        // The mod is disabled so that its patches are installed again after the other owner's.
        Mod.OnToggle(Mod, false);
        var other = new Harmony("another.mod");
        other.Patch(AccessTools.Method(typeof(Persistence), "SetBestPercentAccuracy"),
            transpiler: new HarmonyMethod(typeof(RecordingTests), nameof(FailingTranspiler)));
        // Set only after other.Patch, so the other owner's own install succeeds.
        transpilerFails = true;
        try
        {
            Mod.OnToggle(Mod, true);
        }
        finally
        {
            // Reset and unpatch even on failure, so later tests see Persistence without the other
            // owner's patch.
            transpilerFails = false;
            other.UnpatchAll("another.mod");
        }

        // The failed install must leave the mode off: no autoplay, nothing hidden and the
        // incompatible status.
        Play("incompatible");

        Assert.False(RDC.auto);
        AssertLevelHidden(false);
        Assert.StartsWith(Incompatible, Status);
    }
}
