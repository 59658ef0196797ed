using System.Collections.Generic;

namespace NoTilesAnyMore.Diagnostics
{
    /// <summary>
    /// What the patch installer found: the targets it installed, and those missing or failed with
    /// the reason.
    /// </summary>
    internal sealed class CompatibilityDiagnostics
    {
        public List<string> Installed { get; } = new List<string>();
        public List<string> Missing { get; } = new List<string>();
        /// <summary>True only when every required lifecycle patch is installed.</summary>
        public bool LifecycleReady { get; set; }
        /// <summary>True only when every score-protection patch is installed.</summary>
        public bool ScoreProtectionReady { get; set; }

        public void Clear()
        {
            Installed.Clear();
            Missing.Clear();
            LifecycleReady = false;
            ScoreProtectionReady = false;
        }
    }
}
