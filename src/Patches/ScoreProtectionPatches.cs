namespace NoTilesAnyMore.Patches
{
    internal static class ScoreProtectionPatches
    {
        /// <summary>
        /// Skips the game's result writer while the run was played under recording mode.
        /// </summary>
        public static bool SkipWhileProtectedPrefix()
        {
            return !Main.IsScoreProtectionActive;
        }
    }
}
