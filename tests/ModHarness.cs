using NoTilesAnyMore;
using UnityEngine;
using Xunit;
using static UnityModManagerNet.UnityModManager;

// Harmony's patches and the mod's state are global, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives the mod as Unity Mod Manager does: Main.Load, then the ModEntry callbacks,
/// against the stand-in game.</summary>
public abstract class ModHarness : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("notiles").FullName;
    protected ModEntry Mod;

    protected ModHarness()
    {
        RDC.auto = false;
        RDString.language = SystemLanguage.English;
        Analytics.customLevelsTime = 0f;
        Level.LoadMenu();
        Load();
    }

    public virtual void Dispose()
    {
        Mod.OnToggle(Mod, false);
        Level.LoadMenu();
        Directory.Delete(Folder, true);
    }

    protected void Load()
    {
        Mod = new ModEntry(new ModEntry.ModInfo { Id = "NoTilesAnyMore" }, Folder);
        Main.Load(Mod);
    }

    protected List<string> Draw()
    {
        GUILayout.Drawn.Clear();
        Mod.OnGUI(Mod);
        return new List<string>(GUILayout.Drawn);
    }

    protected string Status => Draw().Last();

    /// <summary>Clicks the panel's toggle, as a user in the UMM window would.</summary>
    protected void ClickToggle()
    {
        GUILayout.Click(Draw().First(line => line.StartsWith("[")).Substring(4));
        Draw();
    }

    protected void Frames(int count, float seconds = 0.1f)
    {
        for (int i = 0; i < count; i++)
        {
            Level.Frame(seconds);
            Mod.OnUpdate(Mod, seconds);
        }
    }

    protected void PlayToEnd()
    {
        while (scrController.instance.playing) Frames(1);
    }

    /// <summary>Every renderer but decorations and the glow the game hid itself follows the mode;
    /// every canvas is off while hidden.</summary>
    protected static void AssertLevelHidden(bool hidden)
    {
        Renderer glow = scrLevelMaker.instance.listFloors[0].topGlow;
        foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            Assert.True(r.forceRenderingOff == (r == glow || (hidden && r.GetComponentInParent<scrDecoration>(true) == null)), r.name);
        Assert.All(UnityEngine.Object.FindObjectsOfType<Canvas>(), c => Assert.Equal(!hidden, c.enabled));
    }
}
