/*
 * Three kinds of visuals: track, planet and HUD.
 */
namespace NoTilesAnyMore.Runtime
{
    internal enum VisualKind
    {
        Track,
        Planet,
        Hud
    }
}
