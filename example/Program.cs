// Does Unity Mod Manager's part for one mod folder, then plays through the stand-in game and
// prints what a player would see.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine;
using UnityModManagerNet;
using static UnityModManagerNet.UnityModManager;

// Loads one mod folder as Unity Mod Manager would: it reads Info.json, loads the assembly that
// file names and calls its entry method with a ModEntry. It then switches the mod on and runs a
// scripted session that clicks the mod's toggle, plays a level with the mode on and then off,
// previews the level in the editor and uses the game's settings menu. The local functions below
// share mod, menu and modFolder, and each step relies on the level and toggle state that the step
// before it left.
string modFolder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("build", "Mods", "NoTilesAnyMore"));
// Starts as a fresh install would, without settings left by an earlier run.
File.Delete(Path.Combine(modFolder, "Settings.xml"));

// System.Text.Json binds only properties unless IncludeFields is set, so without it the ModInfo
// fields would stay empty.
var info = JsonSerializer.Deserialize<ModEntry.ModInfo>(
    File.ReadAllText(Path.Combine(modFolder, "Info.json")), new JsonSerializerOptions { IncludeFields = true });
Assembly assembly = Assembly.LoadFrom(Path.Combine(modFolder, info.AssemblyName));
// The entry method is split at its last dot, so "A.B.Main.Load" gives the type "A.B.Main" and the
// method "Load"; a name with no dot gives -1 and Substring throws.
int split = info.EntryMethod.LastIndexOf('.');
var mod = new ModEntry(info, modFolder);
assembly.GetType(info.EntryMethod.Substring(0, split)).GetMethod(info.EntryMethod.Substring(split + 1))
    .Invoke(null, new object[] { mod });
mod.OnToggle(mod, true);

Console.WriteLine("-- settings panel --");
// Toggle lines begin with "[ ] " or "[x] ", which is four characters, so "[ ] Label" yields
// "Label"; First throws if the panel draws no toggle.
string toggle = DrawPanel().First(line => line.StartsWith("[")).Substring(4);
// This only arms the click; the Toggle with this label flips during the next OnGUI, which
// DrawPanel runs.
GUILayout.Click(toggle);
Console.WriteLine("-- clicked \"" + toggle + "\" --");
DrawPanel();
mod.OnSaveGUI(mod);
Console.WriteLine("Settings.xml: " + SavedSetting());

Console.WriteLine("-- playing \"Example Level\" with the mode on; RDC.auto is " + RDC.auto + ", Analytics.customLevelsTime " + Analytics.customLevelsTime + " --");
Level.Load("Example Level");
scnGame.instance.Play(0);
// The countdown takes the first four of these ten frames: three beats plus the frame that finds it
// finished.
Frames(10);
Report();
scrController.instance.TogglePauseGame();
Frames(1);
scrController.instance.TogglePauseGame();
Console.WriteLine("after pause and resume: " + Canvases());
// With eight floors the level ends when currentSeqID reaches 7, after about 3.5 seconds of play at
// half a second per tile.
PlayToEnd();
Console.WriteLine("level finished; saved best completion: " + Persistence.GetPercentCompletion("Example Level") + "%");

Console.WriteLine("-- playing again, turning the mode off mid-level --");
scnGame.instance.Play(0);
Frames(6);
Console.WriteLine("Analytics.customLevelsTime while playing: " + Analytics.customLevelsTime);
GUILayout.Click(toggle);
mod.OnGUI(mod);
// Runs the mod's update once without Level.Frame, so the level does not advance before Report.
mod.OnUpdate(mod, 0.1f);
Report();
Console.WriteLine("Analytics.customLevelsTime back to its snapshot: " + Analytics.customLevelsTime);
PlayToEnd();
Console.WriteLine("level finished; saved best completion: " + Persistence.GetPercentCompletion("Example Level") + "%");
scnGame.instance.Play(0);
PlayToEnd();
Console.WriteLine("played from seq 0 with the mode off; saved best completion: " + Persistence.GetPercentCompletion("Example Level") + "%");

Console.WriteLine("-- level editor preview with the mode on --");
GUILayout.Click(toggle);
mod.OnGUI(mod);
// The editor object makes ADOBase.isLevelEditor true, so play time goes to editorPlayingTime and
// finishing the level saves no results.
Level.Load("Example Level", editor: true);
scnEditor.instance.Preview(0);
Frames(6);
Report();
scnEditor.instance.SwitchToEditMode();
Console.WriteLine("-- back in edit mode --");
Report();

Console.WriteLine("-- the game's settings menu --");
SettingsMenu menu = new GameObject("SettingsMenu").AddComponent<SettingsMenu>();
menu.Show();
PrintRows();
menu.SelectRow(0, menu.TabRows(0).FindIndex(row => row.name == "NoTilesAnyMore.NoTilesRecordingMode"));
Console.WriteLine("selected the mod's row; description: " + menu.description);
menu.ActivateSelected();
Console.WriteLine("activated it:");
PrintRows();
Console.WriteLine("Settings.xml: " + SavedSetting());
DrawPanel();

mod.OnToggle(mod, false);
Console.WriteLine("-- the mod turned off --");
PrintRows();

void PrintRows()
{
    foreach (PauseSettingButton row in menu.TabRows(0))
        Console.WriteLine("  general: " + row.name + " \"" + row.label.text + "\" = " + row.valueLabel.text);
}

List<string> DrawPanel()
{
    // Cleared first so that the returned list holds only this call's lines; blank entries from
    // GUILayout.Space are skipped when printing but stay in the list.
    GUILayout.Drawn.Clear();
    mod.OnGUI(mod);
    foreach (string line in GUILayout.Drawn.Where(line => line.Length > 0)) Console.WriteLine("  " + line);
    return GUILayout.Drawn;
}

string SavedSetting() =>
    System.Xml.Linq.XDocument.Load(Path.Combine(modFolder, "Settings.xml")).Root.Element("NoTilesRecordingMode").Value;

void Frames(int count)
{
    for (int i = 0; i < count; i++)
    {
        Level.Frame(0.1f);
        mod.OnUpdate(mod, 0.1f);
    }
}

void PlayToEnd()
{
    while (scrController.instance.playing) Frames(1);
}

void Report()
{
    Console.WriteLine("RDC.auto: " + RDC.auto);
    Console.WriteLine("tiles: " + Seen(UnityEngine.Object.FindObjectsOfType<scrFloor>().Concat<Component>(scrController.instance.multiPlanetLines), under: true));
    Console.WriteLine("planets: " + Seen(UnityEngine.Object.FindObjectsOfType<PlanetRenderer>(), under: false));
    Console.WriteLine("HUD renderers: " + Seen(new Component[] { scrPlayerManager.instance.hitTextManager, TaroBGScript.instance }, under: false));
    Console.WriteLine("canvases: " + Canvases());
    Console.WriteLine("decoration on the red planet drawn: " + !Find("Sprite").forceRenderingOff
        + "; first floor's glow, hidden by the game: " + (scrLevelMaker.instance.listFloors[0].topGlow.forceRenderingOff ? "still hidden" : "shown"));
    GUILayout.Drawn.Clear();
    mod.OnGUI(mod);
    Console.WriteLine(GUILayout.Drawn.Last());
}

// Renderers below the given objects; with under, those of planets sitting on a floor are left to the planets.
string Seen(IEnumerable<Component> roots, bool under)
{
    var found = new List<Renderer>();
    var renderers = new HashSet<Renderer>();
    foreach (Component root in roots)
    {
        // GetComponentsInChildren clears found before filling it, so one list serves every root,
        // and the set drops renderers reached from two roots.
        root.GetComponentsInChildren(true, found);
        // With under set, a renderer that has a PlanetRenderer on itself or on an ancestor is
        // skipped, such as the dummy planet on floor 3 and its ring.
        renderers.UnionWith(found.Where(r => !under || r.GetComponentInParent<PlanetRenderer>(true) == null));
    }
    return renderers.Count(r => r.forceRenderingOff) + " hidden, " + renderers.Count(r => !r.forceRenderingOff) + " visible";
}

string Canvases()
{
    Canvas[] canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
    return canvases.Count(c => !c.enabled) + " hidden, " + canvases.Count(c => c.enabled) + " visible";
}

Renderer Find(string name) => UnityEngine.Object.FindObjectsOfType<Renderer>().First(r => r.name == name);
