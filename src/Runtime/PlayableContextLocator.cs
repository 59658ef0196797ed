/*
 * Checks the game's singletons and level data and returns true with a filled PlayableContext only
 * when every check passes. Exceptions are logged as warnings and yield false.
 */
using System;

namespace NoTilesAnyMore.Runtime
{
    /// <summary>
    /// Resolves the current actual playing context. A live controller and
    /// populated level maker are both required. Editor preview returns false
    /// until the editor reports playing.
    /// </summary>
    internal static class PlayableContextLocator
    {
        public static bool TryGet(out PlayableContext context)
        {
            // Set first so every false return, including the one from the catch, leaves a default
            // context with null references.
            context = default;
            try
            {
                scrController controller = scrController.instance;
                scrLevelMaker levelMaker = scrLevelMaker.instance;
                // The conductor is required as well, although it is not stored in the context.
                if (controller == null || levelMaker == null || scrConductor.instance == null)
                    return false;
                if (!controller.gameworld || levelMaker.listFloors == null || levelMaker.listFloors.Count == 0)
                    return false;

                bool levelEditor = ADOBase.isLevelEditor;
                // Outside the editor this check is skipped and IsEditorPreview ends up false.
                if (levelEditor)
                {
                    scnEditor editor = scnEditor.instance;
                    if (editor == null || !editor.playMode || editor.inStrictlyEditingMode)
                        return false;
                }

                context = new PlayableContext(controller, levelMaker, levelEditor);
                return true;
            }
            catch (Exception exception)
            {
                Main.Warn("Playable context lookup failed: " + exception.Message);
                return false;
            }
        }
    }
}
