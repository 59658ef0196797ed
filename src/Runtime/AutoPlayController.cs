/*
 * Forces RDC.auto on while owned and puts back the value seen at the first Acquire. A later
 * Acquire or Reassert turns autoplay on again without overwriting that saved value.
 */
using System;

namespace NoTilesAnyMore.Runtime
{
    /// <summary>
    /// Scoped autoplay ownership. Reasserting the value does not replace the
    /// original user-configured setting; restoration does so exactly once.
    /// </summary>
    internal sealed class AutoPlayController
    {
        private bool owned;
        private bool originalValue;

        public bool Owned => owned;

        public void Acquire()
        {
            if (!owned)
            {
                originalValue = RDC.auto;
                owned = true;
            }

            RDC.auto = true;
        }

        public void Reassert()
        {
            // Only turns autoplay back on if something cleared it while owned; does nothing after
            // Restore.
            if (owned && !RDC.auto)
                RDC.auto = true;
        }

        public void Restore()
        {
            if (!owned)
                return;

            try
            {
                RDC.auto = originalValue;
            }
            catch (Exception exception)
            {
                Main.Error("Autoplay restoration failed: " + exception);
            }
            finally
            {
                // Cleared in finally, so a failed write still ends ownership.
                owned = false;
            }
        }
    }
}
