/*
 * Adds one boolean row for Main.Settings.NoTilesRecordingMode to the game's native settings menu,
 * in the tab whose button is named general, and keeps the row's text in step with the setting.
 * Initialize resolves four private SettingsMenu fields by reflection and marks the integration
 * unavailable if any of them is missing or mistyped. The patch methods do nothing until Activate
 * is called, and nothing while the mod is disabled. Each injected row is recorded with its menu
 * and tab list in Registrations, and entries whose menu or row is gone are pruned as they are met.
 * Deactivate and Clear remove every recorded row; Clear also resets initialization.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using UnityModManagerNet;
using HarmonyLib;
using TMPro;

namespace NoTilesAnyMore.UI
{
    internal static class NativeSettingsIntegration
    {
        /// <summary>
        /// Object name that marks a row as this module's. FindNamedRow and IsOurRow match it with
        /// an ordinal comparison, and IsOwnedRow also requires a registration, so a same-named row
        /// that this module did not create is never handled.
        /// </summary>
        private const string SettingObjectName = "NoTilesAnyMore.NoTilesRecordingMode";
        /// <summary>
        /// Compared ordinally against SettingsTabButton names, so the tab is found by its name
        /// rather than by its position.
        /// </summary>
        private const string GeneralTabName = "general";
        /// <summary>
        /// Stored on the row as its descriptionKey; the description text actually shown comes from
        /// DescriptionPostfix and from SetDescription calls.
        /// </summary>
        private const string DescriptionKey = "NoTilesAnyMore.settings.info.NoTilesRecordingMode";

        /// <summary>
        /// Holds one entry per injected row. Entries whose Menu or Row compares equal to null are
        /// dropped, and their row is destroyed, the next time the list is walked.
        /// </summary>
        private static readonly List<RowRegistration> Registrations = new List<RowRegistration>();
        /// <summary>
        /// Keys of warnings already logged, so each kind of failure is reported once until Clear
        /// empties the set.
        /// </summary>
        private static readonly HashSet<string> ReportedFailures = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Shared empty lists that the TryGet helpers hand out on failure, so their out parameters
        /// are never null. Callers use those outputs only after a true return.
        /// </summary>
        private static readonly List<List<PauseSettingButton>> EmptySettingsTabs =
            new List<List<PauseSettingButton>>();
        private static readonly List<SettingsTabButton> EmptyTabButtons = new List<SettingsTabButton>();

        private static FieldInfo settingsTabsField;
        private static FieldInfo tabButtonsField;
        private static FieldInfo selectedTabField;
        private static FieldInfo selectedIndexField;
        /// <summary>
        /// initialized means resolution was attempted, available means it succeeded, and
        /// hooksActive means the patch methods may act. The three are set independently.
        /// </summary>
        private static bool initialized;
        private static bool available;
        private static bool hooksActive;
        /// <summary>
        /// Status text returned by Initialize; Clear resets it to the not-initialized message.
        /// </summary>
        private static string initializationDetail = "原生设置集成尚未初始化。";

        /// <summary>
        /// Ties an injected row to the menu that holds it and to the tab list it was added to, so
        /// removal can take it out of that exact list.
        /// </summary>
        private sealed class RowRegistration
        {
            internal RowRegistration(
                SettingsMenu menu,
                PauseSettingButton row,
                List<PauseSettingButton> tab)
            {
                Menu = menu;
                Row = row;
                Tab = tab;
            }

            internal SettingsMenu Menu { get; }
            internal PauseSettingButton Row { get; }
            internal List<PauseSettingButton> Tab { get; }
        }

        /// <summary>
        /// Resolves and validates the four fields once; later calls return the cached result and
        /// detail until Clear resets initialized. Because initialized is set before resolution, a
        /// failed result is not retried.
        /// </summary>
        internal static bool Initialize(out string detail)
        {
            if (initialized)
            {
                detail = initializationDetail;
                return available;
            }

            initialized = true;
            // AccessTools.Field returns null for a missing field, and ValidateField then records
            // that field as missing.
            settingsTabsField = AccessTools.Field(typeof(SettingsMenu), "settingsTabs");
            tabButtonsField = AccessTools.Field(typeof(SettingsMenu), "tabButtons");
            selectedTabField = AccessTools.Field(typeof(SettingsMenu), "selectedTab");
            selectedIndexField = AccessTools.Field(typeof(SettingsMenu), "selectedIndex");

            List<string> missing = new List<string>();
            ValidateField(
                settingsTabsField,
                typeof(List<List<PauseSettingButton>>),
                "settingsTabs",
                missing);
            ValidateField(tabButtonsField, typeof(List<SettingsTabButton>), "tabButtons", missing);
            ValidateField(selectedTabField, typeof(int), "selectedTab", missing);
            ValidateField(selectedIndexField, typeof(int), "selectedIndex", missing);

            // Any single missing or mistyped field disables native injection entirely. For
            // example, a selectedIndex field of type long would fail the exact type check.
            available = missing.Count == 0;
            initializationDetail = available
                ? "原生设置字段已解析；按 general 标签名称注入，不依赖 Transform 子节点索引。"
                : "原生设置入口已降级：缺少或类型不匹配的字段：" +
                    string.Join(", ", missing) +
                    "。UMM 设置仍可使用。";
            detail = initializationDetail;
            // Logged once under the initialize key, while the detail is still returned on every
            // call.
            if (!available)
                ReportFailureOnce("initialize", initializationDetail);
            return available;
        }

        /// <summary>
        /// Injects the row into the given menu when hooks are active and the mod is enabled;
        /// EnsureInjected repeats these checks itself.
        /// </summary>
        internal static void GenerateSettingsPostfix(SettingsMenu __instance)
        {
            if (!hooksActive || !Main.IsEnabled)
                return;
            EnsureInjected(__instance);
        }

        /// <summary>
        /// Returns true to let the game handle any setting that is not a registered row of this
        /// module, and whenever hooks are inactive or the mod is disabled. For this row it handles
        /// the interaction itself and returns false.
        /// </summary>
        internal static bool UpdateSettingPrefix(
            SettingsMenu __instance,
            PauseSettingButton setting,
            SettingsMenu.Interaction action)
        {
            if (!hooksActive || !Main.IsEnabled || !IsOwnedRow(setting))
                return true;

            try
            {
                switch (action)
                {
                    case SettingsMenu.Interaction.Activate:
                    case SettingsMenu.Interaction.ActivateAlt:
                    case SettingsMenu.Interaction.ActivateRight:
                        // Each activate variant toggles the setting: if recording mode is on it is
                        // turned off, and the reverse.
                        Main.SetRecordingModeFromUi(!Main.Settings.NoTilesRecordingMode, true);
                        break;
                    case SettingsMenu.Interaction.Select:
                        if (__instance != null)
                            __instance.SetDescription(Settings.LocalizedDescription());
                        break;
                    default:
                        break;
                }

                // Refreshed after every action, including Select and unhandled ones, so the label
                // and value always show the current setting.
                RefreshRow(setting);
                if (__instance != null)
                    RefreshSelectedDescription(__instance, setting);
            }
            catch (Exception exception)
            {
                // A failure is only logged; the method still returns false so the game never
                // processes the unknown setting name.
                ReportFailureOnce(
                    "update",
                    "原生设置修改失败，已阻止游戏处理未知设置名：" + exception.Message);
            }

            // Skip the game's own handling; this setting name is unknown to it.
            return false;
        }

        /// <summary>
        /// Injects the row if it is missing, then refreshes the rows registered for this menu.
        /// </summary>
        internal static void ShowPostfix(SettingsMenu __instance)
        {
            if (!hooksActive || !Main.IsEnabled)
                return;
            EnsureInjected(__instance);
            RefreshMenu(__instance);
        }

        /// <summary>
        /// Replaces the description result only for a registered row of this module; every other
        /// button keeps the game's value.
        /// </summary>
        internal static void DescriptionPostfix(PauseSettingButton __instance, ref string __result)
        {
            if (hooksActive && Main.IsEnabled && IsOwnedRow(__instance))
                __result = Settings.LocalizedDescription();
        }

        /// <summary>
        /// Only opens the gate; no row is injected until GenerateSettingsPostfix or ShowPostfix
        /// next runs.
        /// </summary>
        internal static void Activate()
        {
            hooksActive = true;
        }

        internal static void Deactivate()
        {
            // The gate closes first, so any patch method reached while rows are being removed
            // returns early.
            hooksActive = false;
            RemoveAll();
        }

        /// <summary>
        /// Walks Registrations backwards so entries can be removed in place. Dead entries are
        /// removed and their rows destroyed, while live ones have their text and description
        /// refreshed. A refresh failure is logged once and does not stop the loop.
        /// </summary>
        internal static void RefreshAll()
        {
            if (!hooksActive || !Main.IsEnabled)
                return;

            for (int index = Registrations.Count - 1; index >= 0; index--)
            {
                RowRegistration registration = Registrations[index];
                if (registration.Menu == null || registration.Row == null)
                {
                    RemoveExact(registration.Tab, registration.Row);
                    // If only the menu is gone, the row still exists and is destroyed here.
                    if (registration.Row != null)
                        UnityEngine.Object.Destroy(registration.Row.gameObject);
                    Registrations.RemoveAt(index);
                    continue;
                }

                try
                {
                    RefreshRow(registration.Row);
                    RefreshSelectedDescription(registration.Menu, registration.Row);
                }
                catch (Exception exception)
                {
                    ReportFailureOnce(
                        "refresh",
                        "原生设置显示刷新失败：" + exception.Message);
                }
            }
        }

        /// <summary>
        /// Removes every registered row regardless of the hook gate. Each removal is guarded so one
        /// failure does not stop the rest, and the list is cleared afterwards, even of entries
        /// whose removal failed.
        /// </summary>
        internal static void RemoveAll()
        {
            for (int index = Registrations.Count - 1; index >= 0; index--)
            {
                RowRegistration registration = Registrations[index];
                try
                {
                    RemoveRegistration(registration);
                }
                catch (Exception exception)
                {
                    ReportFailureOnce(
                        "remove",
                        "移除 Mod 原生设置行时发生异常：" + exception.Message);
                }
            }
            Registrations.Clear();
        }

        /// <summary>
        /// Full reset: removes all rows and forgets the resolved fields and the logged failure
        /// keys. The next Initialize or EnsureAvailable then resolves the fields again, and
        /// warnings can repeat.
        /// </summary>
        internal static void Clear()
        {
            hooksActive = false;
            RemoveAll();
            settingsTabsField = null;
            tabButtonsField = null;
            selectedTabField = null;
            selectedIndexField = null;
            initialized = false;
            available = false;
            initializationDetail = "原生设置集成尚未初始化。";
            ReportedFailures.Clear();
        }

        /// <summary>
        /// Reads the menu's lists, prunes this menu's stale entries and finds the general tab. It
        /// then creates a row only if no row with the module's name exists in any tab. Every
        /// failure path logs once and returns.
        /// </summary>
        private static void EnsureInjected(SettingsMenu menu)
        {
            if (!hooksActive || !Main.IsEnabled || menu == null || !EnsureAvailable())
                return;

            try
            {
                List<List<PauseSettingButton>> tabs;
                List<SettingsTabButton> tabButtons;
                if (!TryGetMenuLists(menu, out tabs, out tabButtons))
                {
                    ReportFailureOnce(
                        "menu-lists",
                        "当前设置菜单的数据列表尚未生成；本次跳过原生设置注入。UMM 设置仍可使用。");
                    return;
                }

                // Pruning runs before the name search, so a registered row that is no longer in
                // any tab is destroyed and can be recreated below.
                PruneStaleRegistrations(menu, tabs);
                // Only indices present in both lists are searched; with 5 tab buttons and 4 tab
                // lists, index 4 is never considered.
                int generalTabIndex = FindGeneralTab(tabButtons, tabs.Count);
                if (generalTabIndex < 0)
                {
                    ReportFailureOnce(
                        "general-tab",
                        "未找到 name=general 的原生设置标签；已跳过注入。UMM 设置仍可使用。");
                    return;
                }

                List<PauseSettingButton> generalTab = tabs[generalTabIndex];
                // Searches every tab, not only general, so a row found elsewhere still counts as
                // existing and blocks a duplicate.
                PauseSettingButton existing = FindNamedRow(tabs);
                if (existing != null)
                {
                    if (IsRegistered(menu, existing))
                    {
                        RefreshRow(existing);
                    }
                    else
                    {
                        // A same-named row that this module did not register is left alone, and no
                        // second row is created.
                        ReportFailureOnce(
                            "name-collision",
                            "发现未由本模块登记的同名原生设置行；为避免破坏其他对象，未创建、修改或销毁该行。");
                    }
                    return;
                }

                if (menu.buttonPrefab == null || menu.settingsScrollRectContent == null)
                {
                    ReportFailureOnce(
                        "prefab",
                        "原生设置按钮预制体或滚动容器不可用；已跳过注入。UMM 设置仍可使用。");
                    return;
                }

                // The row is a copy of the menu's own button prefab, parented under the menu's
                // scroll content.
                GameObject rowObject = UnityEngine.Object.Instantiate(
                    menu.buttonPrefab,
                    menu.settingsScrollRectContent);
                PauseSettingButton row = rowObject.GetComponent<PauseSettingButton>();
                if (row == null)
                {
                    UnityEngine.Object.Destroy(rowObject);
                    ReportFailureOnce(
                        "component",
                        "原生设置按钮预制体不再包含 PauseSettingButton；已跳过注入。");
                    return;
                }

                // Tracks whether the row reached the tab list, so the rollback removes it only if
                // it was added.
                bool addedToTab = false;
                try
                {
                    ConfigureRow(row);
                    generalTab.Add(row);
                    addedToTab = true;

                    Registrations.Add(new RowRegistration(menu, row, generalTab));
                    // The row is shown only if the general tab is currently selected; if
                    // selectedTab cannot be read, it counts as tab 0.
                    int selectedTab = GetInt(selectedTabField, menu, 0);
                    row.gameObject.SetActive(selectedTab == generalTabIndex);
                    row.SetFocus(false);
                    RefreshRow(row);
                }
                catch
                {
                    // The rollback undoes each step that ran, then rethrows to the outer handler,
                    // which logs under the inject key.
                    if (addedToTab)
                        RemoveExact(generalTab, row);
                    RemoveRegistrationRecord(menu, row);
                    if (row != null)
                        UnityEngine.Object.Destroy(row.gameObject);
                    throw;
                }
            }
            catch (Exception exception)
            {
                ReportFailureOnce(
                    "inject",
                    "原生设置注入失败，已降级为仅 UMM 设置：" + exception.Message);
            }
        }

        /// <summary>
        /// Sets the row up as a boolean setting with a description and no numeric range, seeded
        /// from the current setting value.
        /// </summary>
        private static void ConfigureRow(PauseSettingButton row)
        {
            row.name = SettingObjectName;
            row.type = "Bool";
            row.hasDescription = true;
            row.descriptionKey = DescriptionKey;
            row.restartOnChange = false;
            row.deferUpdate = false;
            row.minInt = 0;
            row.maxInt = 0;
            row.changeBy = 0;
            row.changeBySmall = 0;
            row.multiplyBy = 0;
            row.hasRange = false;
            row.CachedValue = null;
            row.initialValue = Main.Settings.NoTilesRecordingMode;

            // Arrow scales are reset to one and the confirm text is hidden, whatever state the
            // prefab copy arrived in.
            if (row.leftArrow != null)
                row.leftArrow.transform.localScale = Vector3.one;
            if (row.rightArrow != null)
                row.rightArrow.transform.localScale = Vector3.one;
            if (row.confirmText != null)
                row.confirmText.gameObject.SetActive(false);
        }

        /// <summary>
        /// Works like RefreshAll but is limited to the given menu, while still removing dead
        /// entries belonging to any menu.
        /// </summary>
        private static void RefreshMenu(SettingsMenu menu)
        {
            if (menu == null)
                return;

            for (int index = Registrations.Count - 1; index >= 0; index--)
            {
                RowRegistration registration = Registrations[index];
                if (registration.Menu == null || registration.Row == null)
                {
                    RemoveExact(registration.Tab, registration.Row);
                    if (registration.Row != null)
                        UnityEngine.Object.Destroy(registration.Row.gameObject);
                    Registrations.RemoveAt(index);
                    continue;
                }

                if (registration.Menu != menu)
                    continue;
                RefreshRow(registration.Row);
                RefreshSelectedDescription(menu, registration.Row);
            }
        }

        /// <summary>
        /// Rewrites the row's fields and texts from the current setting on every call, so it
        /// follows changes made outside the menu. The value label uses the game's own on and off
        /// strings.
        /// </summary>
        private static void RefreshRow(PauseSettingButton row)
        {
            if (row == null)
                return;

            // Read once so the stored value and the shown text agree.
            bool value = Main.Settings.NoTilesRecordingMode;
            row.type = "Bool";
            row.hasDescription = true;
            row.descriptionKey = DescriptionKey;
            row.restartOnChange = false;
            row.deferUpdate = false;
            row.CachedValue = null;
            row.initialValue = value;

            if (row.label != null)
            {
                row.label.text = Settings.LocalizedToggleName();
                RDString.SetLocalizedFont(row.label);
            }
            if (row.valueLabel != null)
            {
                row.valueLabel.text = RDString.Get(
                    value ? "pauseMenu.settings.on" : "pauseMenu.settings.off");
                RDString.SetLocalizedFont(row.valueLabel);
            }
            if (row.confirmText != null)
                row.confirmText.gameObject.SetActive(false);
        }

        /// <summary>
        /// Sets the menu's description only when the selected tab and index point at this exact
        /// row. Any unreadable or out-of-range selection leaves the description as it is; for
        /// example, selectedTab 0 with selectedIndex 3 acts only if tabs[0][3] is this row.
        /// </summary>
        private static void RefreshSelectedDescription(SettingsMenu menu, PauseSettingButton row)
        {
            if (menu == null || row == null || settingsTabsField == null)
                return;

            List<List<PauseSettingButton>> tabs;
            if (!TryGetSettingsTabs(menu, out tabs))
                return;

            int selectedTab = GetInt(selectedTabField, menu, -1);
            int selectedIndex = GetInt(selectedIndexField, menu, -1);
            if (selectedTab < 0 || selectedTab >= tabs.Count)
                return;

            List<PauseSettingButton> tab = tabs[selectedTab];
            if (selectedIndex >= 0 && selectedIndex < tab.Count && ReferenceEquals(tab[selectedIndex], row))
                menu.SetDescription(Settings.LocalizedDescription());
        }

        /// <summary>
        /// Leaves browsing first if the row is selected, then takes it out of its recorded tab and
        /// out of every current tab of the menu, and finally destroys its object.
        /// </summary>
        private static void RemoveRegistration(RowRegistration registration)
        {
            SettingsMenu menu = registration.Menu;
            PauseSettingButton row = registration.Row;

            if (menu != null && row != null && IsSelected(menu, row))
            {
                try
                {
                    // A failure here is logged and cleanup continues, so the row is still removed.
                    menu.StopBrowsingTab();
                }
                catch (Exception exception)
                {
                    ReportFailureOnce(
                        "stop-browsing",
                        "退出已选中的 Mod 设置行失败，将继续清理该行：" + exception.Message);
                }
            }

            RemoveExact(registration.Tab, row);
            List<List<PauseSettingButton>> tabs;
            // Sweeping every current tab of the menu removes the row from any list that holds it,
            // not only from the recorded one.
            if (menu != null && TryGetSettingsTabs(menu, out tabs))
            {
                foreach (List<PauseSettingButton> tab in tabs)
                    RemoveExact(tab, row);
            }

            if (row != null)
                UnityEngine.Object.Destroy(row.gameObject);
        }

        /// <summary>
        /// Uses the same selection test as RefreshSelectedDescription, returning false whenever the
        /// tabs or the selection cannot be read or are out of range.
        /// </summary>
        private static bool IsSelected(SettingsMenu menu, PauseSettingButton row)
        {
            List<List<PauseSettingButton>> tabs;
            if (!TryGetSettingsTabs(menu, out tabs))
                return false;

            int selectedTab = GetInt(selectedTabField, menu, -1);
            int selectedIndex = GetInt(selectedIndexField, menu, -1);
            if (selectedTab < 0 || selectedTab >= tabs.Count)
                return false;

            List<PauseSettingButton> tab = tabs[selectedTab];
            return selectedIndex >= 0 &&
                selectedIndex < tab.Count &&
                ReferenceEquals(tab[selectedIndex], row);
        }

        /// <summary>
        /// Drops entries whose menu or row is gone, from any menu, and entries of this menu whose
        /// row is no longer in any of its current tabs, destroying those rows. Entries of other
        /// live menus are kept.
        /// </summary>
        private static void PruneStaleRegistrations(
            SettingsMenu menu,
            List<List<PauseSettingButton>> currentTabs)
        {
            for (int index = Registrations.Count - 1; index >= 0; index--)
            {
                RowRegistration registration = Registrations[index];
                if (registration.Menu == null || registration.Row == null)
                {
                    RemoveExact(registration.Tab, registration.Row);
                    if (registration.Row != null)
                        UnityEngine.Object.Destroy(registration.Row.gameObject);
                    Registrations.RemoveAt(index);
                    continue;
                }

                if (!ReferenceEquals(registration.Menu, menu))
                    continue;

                if (ContainsExact(currentTabs, registration.Row))
                    continue;

                RemoveExact(registration.Tab, registration.Row);
                UnityEngine.Object.Destroy(registration.Row.gameObject);
                Registrations.RemoveAt(index);
            }
        }

        /// <summary>
        /// Returns the first row in tab order whose name matches, whether or not it is registered.
        /// </summary>
        private static PauseSettingButton FindNamedRow(List<List<PauseSettingButton>> tabs)
        {
            foreach (List<PauseSettingButton> tab in tabs)
            {
                foreach (PauseSettingButton row in tab)
                {
                    if (IsOurRow(row))
                        return row;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns -1 when no general tab lies within the common range; a null button is skipped.
        /// </summary>
        private static int FindGeneralTab(List<SettingsTabButton> tabButtons, int settingsTabCount)
        {
            int count = Math.Min(tabButtons.Count, settingsTabCount);
            for (int index = 0; index < count; index++)
            {
                SettingsTabButton tab = tabButtons[index];
                if (tab != null && string.Equals(tab.name, GeneralTabName, StringComparison.Ordinal))
                    return index;
            }
            return -1;
        }

        private static bool IsOurRow(PauseSettingButton row)
        {
            return row != null && string.Equals(row.name, SettingObjectName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Requires both the same menu and the same row; IsOwnedRow below checks only the row and
        /// its name.
        /// </summary>
        private static bool IsRegistered(SettingsMenu menu, PauseSettingButton row)
        {
            foreach (RowRegistration registration in Registrations)
            {
                if (ReferenceEquals(registration.Menu, menu) && ReferenceEquals(registration.Row, row))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The name check comes first, so a registered row that has been renamed is no longer
        /// treated as owned.
        /// </summary>
        private static bool IsOwnedRow(PauseSettingButton row)
        {
            if (!IsOurRow(row))
                return false;
            foreach (RowRegistration registration in Registrations)
            {
                if (registration.Row != null && ReferenceEquals(registration.Row, row))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Removes every matching entry, not only the first.
        /// </summary>
        private static void RemoveRegistrationRecord(SettingsMenu menu, PauseSettingButton row)
        {
            for (int index = Registrations.Count - 1; index >= 0; index--)
            {
                RowRegistration registration = Registrations[index];
                if (ReferenceEquals(registration.Menu, menu) && ReferenceEquals(registration.Row, row))
                    Registrations.RemoveAt(index);
            }
        }

        private static bool ContainsExact(
            List<List<PauseSettingButton>> tabs,
            PauseSettingButton target)
        {
            foreach (List<PauseSettingButton> tab in tabs)
            {
                foreach (PauseSettingButton row in tab)
                {
                    if (ReferenceEquals(row, target))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares by reference and walks backwards, so every occurrence is removed without
        /// skipping elements.
        /// </summary>
        private static void RemoveExact(List<PauseSettingButton> rows, PauseSettingButton target)
        {
            for (int index = rows.Count - 1; index >= 0; index--)
            {
                if (ReferenceEquals(rows[index], target))
                    rows.RemoveAt(index);
            }
        }
        /// <summary>
        /// Succeeds only if both fields resolve and both values read as the expected list types; on
        /// false, the outputs are the shared empty lists.
        /// </summary>
        private static bool TryGetMenuLists(
    SettingsMenu menu,
    out List<List<PauseSettingButton>> settingsTabs,
    out List<SettingsTabButton> tabButtons)
        {
            settingsTabs = EmptySettingsTabs;
            tabButtons = EmptyTabButtons;
            if (settingsTabsField == null || tabButtonsField == null)
                return false;

            List<List<PauseSettingButton>> tabs = settingsTabsField.GetValue(menu) as List<List<PauseSettingButton>>;
            List<SettingsTabButton> buttons = tabButtonsField.GetValue(menu) as List<SettingsTabButton>;
            if (tabs == null || buttons == null)
                return false;

            settingsTabs = tabs;
            tabButtons = buttons;
            return true;
        }

        /// <summary>
        /// Single-field variant, used where the tab buttons are not needed.
        /// </summary>
        private static bool TryGetSettingsTabs(
            SettingsMenu menu,
            out List<List<PauseSettingButton>> settingsTabs)
        {
            settingsTabs = EmptySettingsTabs;
            if (settingsTabsField == null)
                return false;

            List<List<PauseSettingButton>> tabs = settingsTabsField.GetValue(menu) as List<List<PauseSettingButton>>;
            if (tabs == null)
                return false;

            settingsTabs = tabs;
            return true;
        }
        /// <summary>
        /// Initializes lazily on first use; after that, the cached availability is returned until
        /// Clear.
        /// </summary>
        private static bool EnsureAvailable()
        {
            if (!initialized)
            {
                Initialize(out _);
            }
            return available;
        }

        /// <summary>
        /// Falls back when the field is null or its value is not a boxed int. Callers pass 0 where
        /// a default tab is acceptable and -1 where the result must mean no selection.
        /// </summary>
        private static int GetInt(FieldInfo field, object instance, int fallback)
        {
            object value = field != null ? field.GetValue(instance) : null;
            return value is int number ? number : fallback;
        }

        /// <summary>
        /// An exact type match is required; a derived or different list type counts as missing.
        /// </summary>
        private static void ValidateField(
            FieldInfo field,
            Type expectedType,
            string fieldName,
            List<string> missing)
        {
            if (field == null || field.FieldType != expectedType)
                missing.Add(fieldName);
        }

        /// <summary>
        /// HashSet.Add returns false for a key already present, so only the first message per key
        /// is logged, even if later messages differ.
        /// </summary>
        private static void ReportFailureOnce(string key, string message)
        {
            if (ReportedFailures.Add(key))
                Main.Warn(message);
        }
    }
}
