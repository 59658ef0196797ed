/*
 * Immutable bundle of the controller, the level maker and the editor-preview flag, which
 * PlayableContextLocator.TryGet fills only after its checks pass. The default value holds nulls.
 */
namespace NoTilesAnyMore.Runtime
{
    /// <summary>
    /// A verified playable map context.
    /// </summary>
    internal readonly struct PlayableContext
    {
        public PlayableContext(
            scrController controller,
            scrLevelMaker levelMaker,
            bool isEditorPreview)
        {
            Controller = controller;
            LevelMaker = levelMaker;
            IsEditorPreview = isEditorPreview;
        }

        public scrController Controller { get; }
        public scrLevelMaker LevelMaker { get; }
        public bool IsEditorPreview { get; }
    }
}
