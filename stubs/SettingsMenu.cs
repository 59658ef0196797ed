// Stand-in for the game's settings menu: tab buttons and tabs of setting rows copied from one row
// prefab into a scroll list, the game's own Bool rows, selection with its description, and a row's
// activation.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>
/// Show builds the rows only once. GenerateSettings destroys any earlier rows and tab buttons, then
/// copies the inactive prefab made in Awake once per setting, labels each copy through RDString and
/// leaves only the rows of selectedTab active. SelectRow stores the cursor and passes the row to
/// UpdateSetting as a Select, which sets description. ActivateSelected reuses that cursor, so it
/// needs a SelectRow first, and it flips the Bool held in initialValue.
/// </summary>
public class SettingsTabButton : MonoBehaviour
{
}

public class GeneralPauseButton : MonoBehaviour
{
    public bool focused;

    public void SetFocus(bool focus) => focused = focus;
}

public class PauseSettingButton : GeneralPauseButton
{
    public string type;
    public bool hasDescription;
    public string descriptionKey;
    public bool restartOnChange;
    public bool deferUpdate;
    public int minInt;
    public int maxInt;
    public int changeBy;
    public int changeBySmall;
    public float multiplyBy;
    public bool hasRange;
    public object initialValue;
    public TMP_Text label;
    public TMP_Text valueLabel;
    public TMP_Text confirmText;
    public GameObject leftArrow;
    public GameObject rightArrow;

    public object CachedValue { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetDescription() => hasDescription ? RDString.Get(descriptionKey) : "";
}

public class SettingsMenu : MonoBehaviour
{
    public enum Interaction { Activate, ActivateAlt, ActivateRight, Select }

    private static readonly string[][] GameTabs =
    {
        new[] { "general", "hitSounds", "showFps" },
        new[] { "video", "vsync" },
    };

    public GameObject buttonPrefab;
    public Transform settingsScrollRectContent;
    public string description = "";
    private List<List<PauseSettingButton>> settingsTabs;
    private List<SettingsTabButton> tabButtons;
    private int selectedTab;
    private int selectedIndex = -1;

    /// <summary>What the scene holds: the row prefab with its labels and arrows, and the list.</summary>
    private void Awake()
    {
        buttonPrefab = new GameObject("SettingButton");
        PauseSettingButton prefab = buttonPrefab.AddComponent<PauseSettingButton>();
        prefab.label = Level.Child("Label", buttonPrefab.transform).AddComponent<TMP_Text>();
        prefab.valueLabel = Level.Child("Value", buttonPrefab.transform).AddComponent<TMP_Text>();
        prefab.confirmText = Level.Child("Confirm", buttonPrefab.transform).AddComponent<TMP_Text>();
        prefab.leftArrow = Level.Child("LeftArrow", buttonPrefab.transform);
        prefab.rightArrow = Level.Child("RightArrow", buttonPrefab.transform);
        prefab.rightArrow.transform.localScale = new Vector3(-1f, 1f, 1f);
        buttonPrefab.SetActive(false);
        settingsScrollRectContent = Level.Child("Content", transform).transform;
    }

    public List<PauseSettingButton> TabRows(int tab) => settingsTabs[tab];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateSettings()
    {
        if (settingsTabs != null)
            foreach (List<PauseSettingButton> tab in settingsTabs)
                foreach (PauseSettingButton row in tab) Destroy(row.gameObject);
        if (tabButtons != null)
            foreach (SettingsTabButton button in tabButtons) Destroy(button.gameObject);
        settingsTabs = new List<List<PauseSettingButton>>();
        tabButtons = new List<SettingsTabButton>();
        selectedIndex = -1;

        foreach (string[] tab in GameTabs)
        {
            tabButtons.Add(Level.Child(tab[0], transform).AddComponent<SettingsTabButton>());
            var rows = new List<PauseSettingButton>();
            for (int i = 1; i < tab.Length; i++)
            {
                PauseSettingButton row = Instantiate(buttonPrefab, settingsScrollRectContent).GetComponent<PauseSettingButton>();
                row.name = tab[i];
                row.type = "Bool";
                row.hasDescription = true;
                row.descriptionKey = "pauseMenu.settings.info." + tab[i];
                row.initialValue = false;
                row.label.text = RDString.Get("pauseMenu.settings." + tab[i]);
                row.valueLabel.text = RDString.Get("pauseMenu.settings.off");
                row.gameObject.SetActive(settingsTabs.Count == selectedTab);
                rows.Add(row);
            }
            settingsTabs.Add(rows);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        if (settingsTabs == null) GenerateSettings();
        gameObject.SetActive(true);
    }

    /// <summary>Selecting a row shows its description; activating a Bool row flips it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSetting(PauseSettingButton setting, Interaction action)
    {
        if (action == Interaction.Select)
        {
            SetDescription(setting.GetDescription());
            return;
        }
        bool value = !(bool)setting.initialValue;
        setting.initialValue = value;
        setting.valueLabel.text = RDString.Get(value ? "pauseMenu.settings.on" : "pauseMenu.settings.off");
    }

    public void SetDescription(string text) => description = text;

    public void StopBrowsingTab() => selectedIndex = -1;

    /// <summary>The cursor moving onto a row.</summary>
    public void SelectRow(int tab, int index)
    {
        selectedTab = tab;
        selectedIndex = index;
        UpdateSetting(settingsTabs[tab][index], Interaction.Select);
    }

    /// <summary>The confirm key on the selected row.</summary>
    public void ActivateSelected() => UpdateSetting(settingsTabs[selectedTab][selectedIndex], Interaction.Activate);
}
