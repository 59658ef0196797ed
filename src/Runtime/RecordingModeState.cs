/*
 * Six states, from waiting for a playable context to faulted.
 */
namespace NoTilesAnyMore.Runtime
{
    internal enum RecordingModeState
    {
        WaitingForPlayableContext,
        Applying,
        Active,
        Restoring,
        Disabled,
        Faulted
    }
}
