/*
 * Copies the four playtime counters of Analytics into private fields and later writes them back,
 * discarding any time counted in between. A repeated Acquire keeps the first copy, and Restore
 * does nothing unless a copy is held.
 */
using System;

namespace NoTilesAnyMore.Runtime
{
    /// <summary>
    /// Isolates the game's playtime bookkeeping from exceptional exits.
    /// </summary>
    internal sealed class AnalyticsSnapshot
    {
        private bool owned;
        private float officialLevelsTime;
        private float editorMakingTime;
        private float editorPlayingTime;
        private float customLevelsTime;

        public void Acquire()
        {
            if (owned)
                return;

            officialLevelsTime = Analytics.OfficialLevelsTime;
            editorMakingTime = Analytics.editorMakingTime;
            editorPlayingTime = Analytics.editorPlayingTime;
            customLevelsTime = Analytics.customLevelsTime;
            owned = true;
        }

        public void Restore()
        {
            if (!owned)
                return;

            try
            {
                Analytics.OfficialLevelsTime = officialLevelsTime;
                Analytics.editorMakingTime = editorMakingTime;
                Analytics.editorPlayingTime = editorPlayingTime;
                Analytics.customLevelsTime = customLevelsTime;
            }
            catch (Exception exception)
            {
                Main.Error("Analytics counter restoration failed: " + exception);
            }
            finally
            {
                // Ownership is released in finally, so the next Acquire takes a fresh copy even if
                // a write threw partway; in that case the earlier counters are restored and the
                // later ones are not.
                owned = false;
            }
        }
    }
}
