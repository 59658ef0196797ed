/*
 * Forwards gameplay lifecycle moments (controller wake-up, level play, rewind start, return to
 * edit mode, object rebuilds) into Main, and wraps the start-wait coroutine so the cached HUD is
 * reasserted on every step. The methods hold no state of their own; all bookkeeping sits behind
 * the Main calls.
 */
using System.Collections;
using UnityEngine;

namespace NoTilesAnyMore.Patches;

internal static class GameplayLifecyclePatches
{
    /// <summary>
    /// Forwards every enumerator call to the wrapped coroutine and adds one Main.ReassertCachedHud
    /// call after each step, including the final step that returns false.
    /// </summary>
    private sealed class HudReassertingEnumerator : IEnumerator, System.IDisposable
    {
        private readonly IEnumerator inner;

        public HudReassertingEnumerator(IEnumerator inner)
        {
            this.inner = inner;
        }

        public object Current => inner.Current;

        public bool MoveNext()
        {
            // Keep one current-planet HUD check in sync with each rhythm phase.
            bool moveNext = inner.MoveNext();
            Main.ReassertCachedHud();
            return moveNext;
        }

        public void Reset()
        {
            inner.Reset();
        }

        public void Dispose()
        {
            // Only disposes the inner enumerator when it implements IDisposable; a plain
            // IEnumerator needs nothing.
            if (inner is System.IDisposable disposable) disposable.Dispose();
        }
    }

    public static void ControllerAwakePostfix(scrController __instance)
    {
        Main.OnControllerAwake(__instance);
        Main.RequestVisualRefresh("scrController.Awake");
    }

    public static void LevelPlayPrefix(int seqID)
    {
        Main.BeforeLevelPlay(seqID);
    }

    public static void LevelPlayPostfix()
    {
        Main.AfterLevelPlay();
    }

    public static void StartRewindPrefix(int _currentSeqID)
    {
        // Rewind start reuses the level-play preparation, passing the rewind's sequence id.
        Main.BeforeLevelPlay(_currentSeqID);
    }

    public static void EditorSwitchToEditModePostfix()
    {
        Main.OnEditorReturnedToEditMode();
    }

    public static void VisualRefreshPostfix()
    {
        Main.RequestVisualRefresh("game object rebuild");
    }

    public static void CachedHudPostfix()
    {
        Main.ReassertCachedHud();
    }

    public static void WaitForStartPostfix(ref IEnumerator __result)
    {
        // A null result is left unwrapped, so no wrapper ever runs over nothing.
        if (__result != null) __result = new HudReassertingEnumerator(__result);
    }
}
