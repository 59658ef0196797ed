// Stand-in for the game: a level built by scrLevelMaker.MakeLevel with its floors, planets and HUD,
// play with a countdown, pause, checkpoints, results kept by Persistence, the analytics play-time
// counters, localised strings and the level editor's preview. Nothing is rendered and no key is
// read: every beat is hit, as autoplay would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Level.Load clears the scene and adds the game's objects in a fixed order, and each Awake sets
/// its static instance before MakeLevel builds the floors. scnGame.Play and scnEditor.Preview both
/// go through scrController.Begin, which arms a countdown. Each Level.Frame then steps that
/// countdown and, once it ends, moves currentSeqID one floor per half second of Time.deltaTime
/// unless play is paused. Reaching the last floor of listFloors stops play and, outside the editor,
/// records 100% in Persistence, which keeps only the best value per level name. Whether a scnEditor
/// exists decides which Analytics counter receives the play time.
/// </summary>
public static class RDC
{
    public static bool auto;
}

public static class Analytics
{
    public static float OfficialLevelsTime;
    public static float editorMakingTime;
    public static float editorPlayingTime;
    public static float customLevelsTime;
}

public static class ADOBase
{
    public static bool isLevelEditor => scnEditor.instance != null;
}

public static class RDString
{
    /// <summary>The game's language once its strings have loaded; while null, isChinese throws.</summary>
    public static SystemLanguage? language = SystemLanguage.English;

    private static readonly Dictionary<string, string[]> Strings = new Dictionary<string, string[]>
    {
        ["pauseMenu.settings.on"] = new[] { "On", "开" },
        ["pauseMenu.settings.off"] = new[] { "Off", "关" },
        ["pauseMenu.settings.hitSounds"] = new[] { "Hit sounds", "打拍音效" },
        ["pauseMenu.settings.showFps"] = new[] { "Show FPS", "显示帧率" },
        ["pauseMenu.settings.vsync"] = new[] { "VSync", "垂直同步" },
    };

    public static bool isChinese =>
        (language ?? throw new InvalidOperationException("RDString has not loaded its strings yet."))
            is SystemLanguage.Chinese or SystemLanguage.ChineseSimplified or SystemLanguage.ChineseTraditional;

    public static string Get(string key) => Strings.TryGetValue(key, out string[] text) ? text[isChinese ? 1 : 0] : key;

    /// <summary>Fonts are not rendered here.</summary>
    public static void SetLocalizedFont(TMP_Text text)
    {
    }
}

/// <summary>The best results of each level.</summary>
public static class Persistence
{
    private static readonly Dictionary<string, float> Completion = new Dictionary<string, float>();
    private static readonly Dictionary<string, float> Accuracy = new Dictionary<string, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetPercentCompletion(string levelKey, float percent) => KeepBest(Completion, levelKey, percent);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetBestPercentAccuracy(string levelKey, float percent) => KeepBest(Accuracy, levelKey, percent);

    public static float GetPercentCompletion(string levelKey) => Completion.TryGetValue(levelKey, out float v) ? v : 0f;
    public static float GetBestPercentAccuracy(string levelKey) => Accuracy.TryGetValue(levelKey, out float v) ? v : 0f;

    private static void KeepBest(Dictionary<string, float> results, string levelKey, float percent)
    {
        if (!results.TryGetValue(levelKey, out float best) || percent > best) results[levelKey] = percent;
    }
}

/// <summary>Stand-in for loading the game's scenes and for its player loop.</summary>
public static class Level
{
    public static void Load(string levelName, bool editor = false)
    {
        SceneManager.LoadScene(editor ? "scnEditor" : "scnGame");
        new GameObject("Conductor").AddComponent<scrConductor>();
        scrLevelMaker levelMaker = new GameObject("LevelMaker").AddComponent<scrLevelMaker>();
        new GameObject("PlayerManager").AddComponent<scrPlayerManager>();
        new GameObject("UIController").AddComponent<scrUIController>();
        new GameObject("TaroBG").AddComponent<TaroBGScript>();
        new GameObject("Game").AddComponent<scnGame>().levelName = levelName;
        if (editor) new GameObject("Editor").AddComponent<scnEditor>();
        new GameObject("Controller").AddComponent<scrController>();
        levelMaker.MakeLevel();
    }

    public static void LoadMenu() => SceneManager.LoadScene("scnLevelSelect");

    public static void Frame(float seconds)
    {
        Time.Advance(seconds);
        // Unity calls Update on every active, enabled MonoBehaviour each frame; here only the
        // controller's Update runs.
        if (scrController.instance != null) scrController.instance.Update();
    }

    internal static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        return go;
    }

    internal static Renderer Renderer(string name, Transform parent) => Child(name, parent).AddComponent<Renderer>();
}

public class scrConductor : MonoBehaviour
{
    public static scrConductor instance;

    private void Awake() => instance = this;
}

public class scrDecoration : MonoBehaviour
{
}

public class scrPortalParticles : MonoBehaviour
{
}

public class scrHitErrorMeter : MonoBehaviour
{
}

public class FloorRenderer
{
    public Renderer renderer;
}

public class scrFloor : MonoBehaviour
{
    public int seqID;
    public FloorRenderer floorRenderer;
    public Renderer legacyFloorSpriteRenderer;
    public Renderer iconsprite;
    public Renderer outlineSprite;
    public Renderer topGlow;
    public Renderer bottomGlow;
    public Renderer multiplanetLine;
    public Renderer holdRenderer;
    public List<PlanetRenderer> dummyPlanets = new List<PlanetRenderer>();
    public List<scrFloor> freeroamFloors;

    internal static scrFloor Make(int seqID, Transform parent)
    {
        scrFloor floor = Level.Child("Floor " + seqID, parent).AddComponent<scrFloor>();
        floor.seqID = seqID;
        floor.floorRenderer = new FloorRenderer { renderer = floor.gameObject.AddComponent<Renderer>() };
        floor.legacyFloorSpriteRenderer = Level.Renderer("LegacySprite", floor.transform);
        floor.iconsprite = Level.Renderer("Icon", floor.transform);
        floor.outlineSprite = Level.Renderer("Outline", floor.transform);
        floor.topGlow = Level.Renderer("TopGlow", floor.transform);
        floor.bottomGlow = Level.Renderer("BottomGlow", floor.transform);
        return floor;
    }
}

public class scrFreeroam : MonoBehaviour
{
    public List<scrFloor> listFloors = new List<scrFloor>();
}

public class scrLevelMaker : MonoBehaviour
{
    public static scrLevelMaker instance;
    public int tileCount = 8;
    public List<scrFloor> listFloors = new List<scrFloor>();
    public List<scrFreeroam> listFreeroam = new List<scrFreeroam>();

    private void Awake() => instance = this;

    /// <summary>Builds the level's floors anew: a hold, a multi-planet line, a dummy planet, a
    /// freeroam area reached from the middle floor, and the end portal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakeLevel()
    {
        foreach (scrFloor old in listFloors) Destroy(old.gameObject);
        if (listFreeroam != null) foreach (scrFreeroam old in listFreeroam) Destroy(old.gameObject);
        listFloors.Clear();
        listFreeroam = new List<scrFreeroam>();
        for (int i = 0; i < tileCount; i++) listFloors.Add(scrFloor.Make(i, transform));

        scrFreeroam area = Level.Child("Freeroam", transform).AddComponent<scrFreeroam>();
        for (int i = 0; i < 2; i++) area.listFloors.Add(scrFloor.Make(tileCount + i, area.transform));
        listFreeroam.Add(area);
        listFloors[tileCount / 2].freeroamFloors = new List<scrFloor>(area.listFloors);

        listFloors[0].topGlow.forceRenderingOff = true; // the game shows no glow on the first floor
        listFloors[1].holdRenderer = Level.Renderer("Hold", listFloors[1].transform);
        listFloors[2].multiplanetLine = Level.Renderer("MultiPlanetLine", listFloors[2].transform);
        listFloors[3].dummyPlanets.Add(PlanetRenderer.Make("DummyPlanet", listFloors[3].transform));
        Transform portal = Level.Child("Portal", listFloors[tileCount - 1].transform).AddComponent<scrPortalParticles>().transform;
        Level.Renderer("Swirl", portal);
        Level.Renderer("Sparks", portal);
    }
}

public class PlanetRenderer : MonoBehaviour
{
    public scrDecoration objectDecoration;

    internal static PlanetRenderer Make(string name, Transform parent)
    {
        GameObject go = Level.Child(name, parent);
        go.AddComponent<Renderer>();
        Level.Renderer("Ring", go.transform);
        return go.AddComponent<PlanetRenderer>();
    }
}

public class scrPlanet : MonoBehaviour
{
    public PlanetRenderer planetRenderer;
}

public class PlanetarySystem
{
    public List<scrPlanet> allPlanets = new List<scrPlanet>();
}

public class scrPlayer
{
    public PlanetarySystem planetarySystem = new PlanetarySystem();
}

public class scrHitTextManager : MonoBehaviour
{
    public Transform hitTextContainer;
}

public class scrPlayerManager : MonoBehaviour
{
    public static scrPlayerManager instance;
    public List<scrPlayer> players = new List<scrPlayer>();
    public scrHitTextManager hitTextManager;

    /// <summary>One player with its two planets; a decoration the level attached to the first.</summary>
    private void Awake()
    {
        instance = this;
        var player = new scrPlayer();
        foreach (string name in new[] { "RedPlanet", "BluePlanet" })
        {
            scrPlanet planet = Level.Child(name, transform).AddComponent<scrPlanet>();
            planet.planetRenderer = PlanetRenderer.Make("Renderer", planet.transform);
            player.planetarySystem.allPlanets.Add(planet);
        }
        GameObject decoration = Level.Child("Decoration", player.planetarySystem.allPlanets[0].planetRenderer.transform);
        decoration.AddComponent<scrDecoration>();
        Level.Renderer("Sprite", decoration.transform);
        players.Add(player);

        hitTextManager = Level.Child("HitText", transform).AddComponent<scrHitTextManager>();
        hitTextManager.hitTextContainer = Level.Child("Container", hitTextManager.transform).transform;
        Level.Renderer("Perfect", hitTextManager.hitTextContainer);
        Level.Renderer("Miss", hitTextManager.hitTextContainer);
    }
}

public class scrUIController : MonoBehaviour
{
    public static scrUIController instance;
    public Canvas canvas;

    private void Awake()
    {
        instance = this;
        canvas = gameObject.AddComponent<Canvas>();
        foreach (string name in new[] { "Canvas", "CanvasOverlay", "CanvasMiddle" })
            Level.Child(name, transform).AddComponent<Canvas>();
    }

    internal void ShowHud()
    {
        canvas.enabled = true;
        for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).GetComponent<Canvas>().enabled = true;
    }
}

public class TaroBGScript : MonoBehaviour
{
    public static TaroBGScript instance;
    public GameObject sectionJudgment;

    private void Awake()
    {
        instance = this;
        sectionJudgment = Level.Renderer("SectionJudgment", transform).gameObject;
    }
}

public class scrController : MonoBehaviour
{
    private const float SecondsPerTile = 0.5f;

    public static scrController instance;
    public bool gameworld;
    public scrHitErrorMeter errorMeter;
    public List<PlanetRenderer> dummyPlanets = new List<PlanetRenderer>();
    public List<Renderer> multiPlanetLines = new List<Renderer>();
    public int currentSeqID;
    public bool playing;
    public bool paused;
    private IEnumerator countdown;
    private float tileTime;

    /// <summary>A dummy planet, one more that belongs to a decoration, a multi-planet line and the
    /// error meter with its canvas.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        gameworld = true;
        dummyPlanets.Add(PlanetRenderer.Make("DummyPlanet", transform));
        PlanetRenderer decorated = PlanetRenderer.Make("DecorationPlanet", transform);
        decorated.objectDecoration = decorated.gameObject.AddComponent<scrDecoration>();
        dummyPlanets.Add(decorated);
        multiPlanetLines.Add(Level.Renderer("MultiPlanetLine", transform));
        errorMeter = Level.Child("ErrorMeter", transform).AddComponent<scrHitErrorMeter>();
        Level.Child("Canvas", errorMeter.transform).AddComponent<Canvas>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start_Rewind(int _currentSeqID) => Begin(_currentSeqID);

    internal void Begin(int seqID)
    {
        currentSeqID = seqID;
        playing = true;
        paused = false;
        tileTime = 0f;
        countdown = WaitForStartCo();
    }

    /// <summary>The HUD comes back when the game resumes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TogglePauseGame()
    {
        paused = !paused;
        if (!paused) scrUIController.instance.ShowHud();
    }

    /// <summary>Counts three beats in, showing the HUD on each.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator WaitForStartCo()
    {
        for (int beat = 0; beat < 3; beat++)
        {
            scrUIController.instance.ShowHud();
            yield return null;
        }
    }

    public void Update()
    {
        if (countdown != null)
        {
            if (!countdown.MoveNext()) countdown = null;
            return;
        }
        if (!playing || paused) return;

        if (ADOBase.isLevelEditor) Analytics.editorPlayingTime += Time.deltaTime;
        else Analytics.customLevelsTime += Time.deltaTime;
        int lastSeqID = scrLevelMaker.instance.listFloors.Count - 1;
        for (tileTime += Time.deltaTime; playing && tileTime >= SecondsPerTile; tileTime -= SecondsPerTile)
            if (++currentSeqID >= lastSeqID) playing = false;
        // The level is won on reaching the last floor; the editor keeps no results.
        if (!playing && !ADOBase.isLevelEditor)
        {
            Persistence.SetPercentCompletion(scnGame.instance.levelName, 100f);
            Persistence.SetBestPercentAccuracy(scnGame.instance.levelName, 100f);
        }
    }
}

public class scnGame : MonoBehaviour
{
    public static scnGame instance;
    public string levelName;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play(int seqID) => scrController.instance.Begin(seqID);
}

public class scnEditor : MonoBehaviour
{
    public static scnEditor instance;
    public bool playMode;
    public bool inStrictlyEditingMode;

    private void Awake() => instance = this;

    /// <summary>The editor's play button.</summary>
    public void Preview(int seqID)
    {
        playMode = true;
        scnGame.instance.Play(seqID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchToEditMode()
    {
        playMode = false;
        scrController.instance.playing = false;
    }
}
