namespace NoTilesAnyMore.Diagnostics
{
    /// <summary>
    /// What the patch installer found: whether each required group of patches is fully installed.
    /// </summary>
    internal sealed class CompatibilityDiagnostics
    {
        /// <summary>True only when every required lifecycle patch is installed.</summary>
        public bool LifecycleReady { get; set; }
        /// <summary>True only when every score-protection patch is installed.</summary>
        public bool ScoreProtectionReady { get; set; }

        public void Clear()
        {
            LifecycleReady = false;
            ScoreProtectionReady = false;
        }
    }
}
