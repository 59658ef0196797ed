/*
 * Hides gameplay visuals by forcing renderers off and disabling canvases, recording each object's
 * prior state so it can be put back. SuppressAll walks every floor (including freeroam areas and
 * nested freeroam floors), player and dummy planets, planet lines and HUD canvases. It registers
 * each object into snapshot dictionaries keyed by Unity instance id and tagged with the current
 * generation. ReassertAll and ReassertCanvases cheaply re-apply the hidden state between full
 * passes, while RestoreAll puts recorded values back and empties all bookkeeping. BeginGeneration
 * restores everything before switching, and entries from an older generation are dropped on the
 * next SuppressAll.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NoTilesAnyMore.Runtime;

internal sealed class VisualSuppressionRegistry
{
    /// <summary>
    /// Renderers this registry turned off, with their original forceRenderingOff value and the
    /// generation and kind they were registered under.
    /// </summary>
    private readonly Dictionary<int, RendererSnapshot> rendererSnapshots = new();
    /// <summary>
    /// Renderers found already forced off by something else. They stay out of rendererSnapshots, so
    /// RestoreAll leaves them as they are and later passes skip them.
    /// </summary>
    private readonly Dictionary<int, Renderer> preHiddenRenderers = new();
    private readonly Dictionary<int, CanvasSnapshot> canvasSnapshots = new();
    /// <summary>
    /// Floor instance ids seen in the current walk; stops a floor from being handled twice through
    /// freeroam links or repeated list entries.
    /// </summary>
    private readonly HashSet<int> visitedFloors = new();
    /// <summary>
    /// Reusable buffers shared by several methods to avoid allocating per call; every use clears
    /// its buffer first.
    /// </summary>
    private readonly List<Renderer> rendererBuffer = new(64);
    private readonly List<Canvas> canvasBuffer = new(8);
    private readonly List<scrPortalParticles> portalBuffer = new(4);
    private readonly List<int> staleIds = new(16);
    /// <summary>
    /// Sequence ids of floors suppressed during editor preview. These persist across SuppressAll
    /// calls until RestoreAll and mark floors whose forced-off state came from this registry.
    /// </summary>
    private readonly HashSet<int> suppressedEditorFloorSequenceIds = new();
    private int generation;
    /// <summary>
    /// Limits the special background HUD lookup to once per restore cycle; RestoreAll resets it.
    /// </summary>
    private bool taroLookupAttempted;
    /// <summary>
    /// Per-kind count of rendererSnapshots entries, kept in step wherever an entry is added or
    /// removed.
    /// </summary>
    private int trackRendererCount;
    private int planetRendererCount;
    private int hudRendererCount;

    public int TrackRendererCount => trackRendererCount;
    public int PlanetRendererCount => planetRendererCount;
    public int HudRendererCount => hudRendererCount;
    public int CanvasCount => canvasSnapshots.Count;

    /// <summary>
    /// Restoring first ensures no snapshot from the old generation is left with its object still
    /// hidden.
    /// </summary>
    public void BeginGeneration(int nextGeneration)
    {
        // Restore before switching generations.
        RestoreAll();
        generation = nextGeneration;
    }

    /// <summary>
    /// Cleanup runs first so destroyed objects and entries from an earlier generation take no part,
    /// and visitedFloors is cleared so each floor is walked once per call. The closing ReassertAll
    /// also re-hides objects registered by earlier passes in the same generation.
    /// </summary>
    public void SuppressAll(PlayableContext context)
    {
        CleanupDestroyedEntries();
        visitedFloors.Clear();

        var levelMaker = context.LevelMaker;
        var floors = levelMaker.listFloors;
        for (int i = 0; i < floors.Count; i++) SuppressFloor(floors[i], context.IsEditorPreview);
        var freeroam = levelMaker.listFreeroam;
        for (int i = 0; i < freeroam.Count; i++)
        {
            var area = freeroam[i];
            if (area?.listFloors == null) continue;
            for (int j = 0; j < area.listFloors.Count; j++) SuppressFloor(area.listFloors[j], context.IsEditorPreview);
        }
        SuppressPlayerPlanets();
        SuppressControllerDummyVisuals(context.Controller);
        SuppressGameplayHud(context.Controller);
        SuppressSpecialOfficialHud();

        ReassertAll();
    }

    /// <summary>
    /// Re-registers floors whose seqID was suppressed in editor preview, claiming renderers that
    /// are already forced off (and not held in preHiddenRenderers) with an original value of false,
    /// so RestoreAll will show them again. Does nothing outside the level editor or when no editor
    /// floor has been suppressed.
    /// </summary>
    public void CaptureCurrentEditorTracksForRestore()
    {
        if (suppressedEditorFloorSequenceIds.Count == 0 || !ADOBase.isLevelEditor) return;

        var levelMaker = scrLevelMaker.instance;
        if (levelMaker == null) return;
        visitedFloors.Clear();
        CaptureEditorFloorListForRestore(levelMaker.listFloors);
        var freeroam = levelMaker.listFreeroam;
        if (freeroam == null) return;
        for (int i = 0; i < freeroam.Count; i++)
        {
            var area = freeroam[i];
            if (area != null) CaptureEditorFloorListForRestore(area.listFloors);
        }
    }

    /// <summary>
    /// Only the UI controller's own canvas and its direct children named Canvas, CanvasOverlay or
    /// CanvasMiddle are taken; other children stay visible.
    /// </summary>
    public void SuppressGameplayHud(scrController controller)
    {
        var uiController = scrUIController.instance;
        if (uiController != null)
        {
            RegisterCanvas(uiController.canvas);
            var root = uiController.transform;
            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                var childName = child.name;
                if (childName == "Canvas" || childName == "CanvasOverlay" || childName == "CanvasMiddle")
                    RegisterCanvas(child.GetComponent<Canvas>());
            }
        }

        // Suppress the controller-owned error meter hierarchy.
        if (controller != null && controller.errorMeter != null)
        {
            canvasBuffer.Clear();
            // Passing true includes inactive children, so enabled canvases under inactive objects
            // are recorded as well.
            controller.errorMeter.GetComponentsInChildren<Canvas>(true, canvasBuffer);
            for (int i = 0; i < canvasBuffer.Count; i++) RegisterCanvas(canvasBuffer[i]);
        }

        var playerManager = scrPlayerManager.instance;
        if (playerManager != null && playerManager.hitTextManager != null && playerManager.hitTextManager.hitTextContainer != null)
        {
            rendererBuffer.Clear();
            playerManager.hitTextManager.hitTextContainer.GetComponentsInChildren(true, rendererBuffer);
            RegisterRendererBuffer(VisualKind.Hud);
        }

        // Also re-disables canvases from earlier passes that something has enabled again.
        ReassertCanvases();
    }

    /// <summary>
    /// Checks before writing, so objects already hidden are not touched; destroyed Unity objects
    /// compare equal to null and are skipped.
    /// </summary>
    public void ReassertAll()
    {
        foreach (var item in rendererSnapshots)
        {
            var renderer = item.Value.Renderer;
            if (renderer != null && !renderer.forceRenderingOff) renderer.forceRenderingOff = true;
        }
        ReassertCanvases();
    }

    public void ReassertCanvases()
    {
        foreach (var item in canvasSnapshots)
        {
            var canvas = item.Value.Canvas;
            if (canvas != null && canvas.enabled) canvas.enabled = false;
        }
    }

    /// <summary>
    /// Each object is restored inside its own try, so one failure is logged and the rest are still
    /// restored. Registration only records visible objects, so OriginalEnabled is always true and
    /// OriginalForceRenderingOff always false, and restoring turns each one back on. A canvas
    /// re-enabled elsewhere, or a renderer shown elsewhere, is left alone.
    /// </summary>
    public void RestoreAll()
    {
        foreach (var item in canvasSnapshots)
        {
            var snapshot = item.Value;
            try
            {
                if (snapshot.Canvas != null && !snapshot.Canvas.enabled) snapshot.Canvas.enabled = snapshot.OriginalEnabled;
            }
            catch (Exception exception)
            {
                Main.Error($"Canvas restoration failed: {exception.Message}");
            }
        }

        foreach (var item in rendererSnapshots)
        {
            var snapshot = item.Value;
            try
            {
                if (snapshot.Renderer != null && snapshot.Renderer.forceRenderingOff)
                    snapshot.Renderer.forceRenderingOff = snapshot.OriginalForceRenderingOff;
            }
            catch (Exception exception)
            {
                Main.Error($"Renderer restoration failed: {exception.Message}");
            }
        }

        canvasSnapshots.Clear();
        rendererSnapshots.Clear();
        preHiddenRenderers.Clear();
        visitedFloors.Clear();
        suppressedEditorFloorSequenceIds.Clear();
        taroLookupAttempted = false;
        trackRendererCount = 0;
        planetRendererCount = 0;
        hudRendererCount = 0;
    }

    /// <summary>
    /// The inherited flag is computed before this seqID is added. For example, the first preview
    /// pass sees an empty set, so the flag is false and seqID 5 is added; a later pass (or a second
    /// floor with seqID 5) gets true and claims renderers already forced off.
    /// </summary>
    private void SuppressFloor(scrFloor floor, bool isEditorPreview)
    {
        if (floor == null) return;
        int floorId = floor.GetInstanceID();
        if (!visitedFloors.Add(floorId)) return;

        bool recoverInheritedSuppression = isEditorPreview && suppressedEditorFloorSequenceIds.Contains(floor.seqID);
        RegisterFloorRenderers(floor, recoverInheritedSuppression);
        if (isEditorPreview) suppressedEditorFloorSequenceIds.Add(floor.seqID);

        if (floor.holdRenderer != null)
        {
            rendererBuffer.Clear();
            floor.holdRenderer.GetComponents(rendererBuffer);
            RegisterRendererBuffer(VisualKind.Track, recoverInheritedSuppression);
        }

        portalBuffer.Clear();
        // Portal particles are searched anywhere under the floor, including inactive children, and
        // every renderer below each portal is hidden.
        floor.GetComponentsInChildren(true, portalBuffer);
        for (int i = 0; i < portalBuffer.Count; i++)
        {
            var portal = portalBuffer[i];
            if (portal == null) continue;
            rendererBuffer.Clear();
            portal.GetComponentsInChildren(true, rendererBuffer);
            RegisterRendererBuffer(VisualKind.Track, recoverInheritedSuppression);
        }

        // Dummy planets go through SuppressDummyPlanet, which never takes the
        // inherited-suppression path.
        if (floor.dummyPlanets != null)
            for (int i = 0; i < floor.dummyPlanets.Count; i++) SuppressDummyPlanet(floor.dummyPlanets[i]);

        // Nested freeroam floors recurse with the same visitedFloors set, which also stops cycles.
        if (floor.freeroamFloors != null)
            for (int i = 0; i < floor.freeroamFloors.Count; i++) SuppressFloor(floor.freeroamFloors[i], isEditorPreview);
    }

    private void CaptureEditorFloorListForRestore(List<scrFloor> floors)
    {
        if (floors == null) return;
        for (int i = 0; i < floors.Count; i++) CaptureEditorFloorForRestore(floors[i]);
    }

    /// <summary>
    /// Mirrors SuppressFloor but always recovers inherited suppression and skips dummy planets. A
    /// floor whose seqID was never suppressed returns early, so its nested freeroam floors are not
    /// visited either.
    /// </summary>
    private void CaptureEditorFloorForRestore(scrFloor floor)
    {
        if (floor == null || !suppressedEditorFloorSequenceIds.Contains(floor.seqID)) return;
        int floorId = floor.GetInstanceID();
        if (!visitedFloors.Add(floorId)) return;

        RegisterFloorRenderers(floor, recoverInheritedSuppression: true);
        if (floor.holdRenderer != null)
        {
            rendererBuffer.Clear();
            floor.holdRenderer.GetComponents(rendererBuffer);
            RegisterRendererBuffer(VisualKind.Track, recoverInheritedSuppression: true);
        }

        portalBuffer.Clear();
        floor.GetComponentsInChildren(true, portalBuffer);
        for (int i = 0; i < portalBuffer.Count; i++)
        {
            var portal = portalBuffer[i];
            if (portal == null) continue;
            rendererBuffer.Clear();
            portal.GetComponentsInChildren(true, rendererBuffer);
            RegisterRendererBuffer(VisualKind.Track, recoverInheritedSuppression: true);
        }

        if (floor.freeroamFloors != null)
            for (int i = 0; i < floor.freeroamFloors.Count; i++) CaptureEditorFloorForRestore(floor.freeroamFloors[i]);
    }

    /// <summary>
    /// Null members, such as a missing floorRenderer, are skipped inside RegisterRenderer.
    /// </summary>
    private void RegisterFloorRenderers(scrFloor floor, bool recoverInheritedSuppression)
    {
        RegisterRenderer(floor.floorRenderer?.renderer, VisualKind.Track, recoverInheritedSuppression);
#pragma warning disable CS0618
        RegisterRenderer(floor.legacyFloorSpriteRenderer, VisualKind.Track, recoverInheritedSuppression);
#pragma warning restore CS0618
        RegisterRenderer(floor.iconsprite, VisualKind.Track, recoverInheritedSuppression);
        RegisterRenderer(floor.outlineSprite, VisualKind.Track, recoverInheritedSuppression);
        RegisterRenderer(floor.topGlow, VisualKind.Track, recoverInheritedSuppression);
        RegisterRenderer(floor.bottomGlow, VisualKind.Track, recoverInheritedSuppression);
        RegisterRenderer(floor.multiplanetLine, VisualKind.Track, recoverInheritedSuppression);
    }

    /// <summary>
    /// Planets whose renderer carries an objectDecoration are skipped entirely; every renderer
    /// below the others, including inactive ones, is hidden as Planet.
    /// </summary>
    private void SuppressPlayerPlanets()
    {
        var manager = scrPlayerManager.instance;
        if (manager == null || manager.players == null) return;
        foreach (var player in manager.players)
        {
            if (player == null || player.planetarySystem == null || player.planetarySystem.allPlanets == null) continue;
            var planets = player.planetarySystem.allPlanets;
            for (int i = 0; i < planets.Count; i++)
            {
                var planet = planets[i];
                if (planet == null || planet.planetRenderer == null || planet.planetRenderer.objectDecoration != null) continue;
                rendererBuffer.Clear();
                planet.planetRenderer.GetComponentsInChildren(true, rendererBuffer);
                RegisterRendererBuffer(VisualKind.Planet);
            }
        }
    }

    private void SuppressControllerDummyVisuals(scrController controller)
    {
        // Dereferences the controller without a null check, so callers must pass a live
        // controller.
        if (controller.dummyPlanets != null)
            for (int i = 0; i < controller.dummyPlanets.Count; i++) SuppressDummyPlanet(controller.dummyPlanets[i]);
        if (controller.multiPlanetLines != null)
            for (int i = 0; i < controller.multiPlanetLines.Count; i++) RegisterRenderer(controller.multiPlanetLines[i], VisualKind.Track);
    }

    private void SuppressDummyPlanet(PlanetRenderer planetRenderer)
    {
        if (planetRenderer == null || planetRenderer.objectDecoration != null) return;
        rendererBuffer.Clear();
        planetRenderer.GetComponentsInChildren(true, rendererBuffer);
        RegisterRendererBuffer(VisualKind.Planet);
    }

    /// <summary>
    /// If the instance is missing on the first call, it is not looked up again until RestoreAll
    /// clears the flag.
    /// </summary>
    private void SuppressSpecialOfficialHud()
    {
        if (taroLookupAttempted) return;
        taroLookupAttempted = true;
        var bg = TaroBGScript.instance;
        if (bg != null && bg.sectionJudgment != null) RegisterRenderer(bg.sectionJudgment.GetComponent<Renderer>(), VisualKind.Hud);
    }

    private void RegisterRendererBuffer(VisualKind kind)
    {
        RegisterRendererBuffer(kind, recoverInheritedSuppression: false);
    }

    private void RegisterRendererBuffer(VisualKind kind, bool recoverInheritedSuppression)
    {
        for (int i = 0; i < rendererBuffer.Count; i++) RegisterRenderer(rendererBuffer[i], kind, recoverInheritedSuppression);
    }

    private void RegisterRenderer(Renderer renderer, VisualKind kind)
    {
        RegisterRenderer(renderer, kind, recoverInheritedSuppression: false);
    }

    /// <summary>
    /// Anything under an scrDecoration, including inactive parents, stays visible. An id already
    /// snapshotted for the same object is only re-hidden. An id mapped to a different object has
    /// its old entry and count removed first. A pre-hidden renderer that is still hidden is
    /// skipped; if it was shown again, it is dropped from that map and registered normally.
    /// </summary>
    private void RegisterRenderer(Renderer renderer, VisualKind kind, bool recoverInheritedSuppression)
    {
        if (renderer == null || renderer.GetComponentInParent<scrDecoration>(true) != null) return;
        int id = renderer.GetInstanceID();
        if (rendererSnapshots.TryGetValue(id, out var existing))
        {
            if (ReferenceEquals(existing.Renderer, renderer))
            {
                if (!renderer.forceRenderingOff) renderer.forceRenderingOff = true;
                return;
            }
            DecrementKind(existing.Kind);
            rendererSnapshots.Remove(id);
        }

        if (preHiddenRenderers.TryGetValue(id, out var previousRenderer))
        {
            if (ReferenceEquals(previousRenderer, renderer) && renderer.forceRenderingOff) return;
            preHiddenRenderers.Remove(id);
        }

        // An already hidden renderer is either claimed as this registry's own when recovering
        // editor suppression, recorded with false so restore shows it, or left to whatever hid it.
        if (renderer.forceRenderingOff)
        {
            if (recoverInheritedSuppression)
            {
                rendererSnapshots.Add(id, new RendererSnapshot(renderer, false, generation, kind));
                IncrementKind(kind);
            }
            else
            {
                // Preserve visuals hidden by another feature, such as Rewind's freeroam animation.
                preHiddenRenderers[id] = renderer;
            }
            return;
        }
        // The snapshot is taken before hiding, so the recorded value is the visible state.
        rendererSnapshots.Add(id, new RendererSnapshot(renderer, renderer.forceRenderingOff, generation, kind));
        IncrementKind(kind);
        renderer.forceRenderingOff = true;
    }

    /// <summary>
    /// Uses the same id handling as RegisterRenderer. A canvas that is already disabled is never
    /// recorded, so RestoreAll cannot enable a canvas that started off.
    /// </summary>
    private void RegisterCanvas(Canvas canvas)
    {
        if (canvas == null) return;
        int id = canvas.GetInstanceID();
        if (canvasSnapshots.TryGetValue(id, out var existing))
        {
            if (ReferenceEquals(existing.Canvas, canvas))
            {
                if (canvas.enabled) canvas.enabled = false;
                return;
            }
            canvasSnapshots.Remove(id);
        }
        if (!canvas.enabled) return;
        canvasSnapshots.Add(id, new CanvasSnapshot(canvas, canvas.enabled, generation));
        canvas.enabled = false;
    }

    /// <summary>
    /// Collects keys first and removes afterwards, since a Dictionary cannot be changed while it is
    /// enumerated; one staleIds buffer serves all three maps. Entries are only forgotten, and the
    /// objects themselves are not touched.
    /// </summary>
    private void CleanupDestroyedEntries()
    {
        staleIds.Clear();
        foreach (var item in rendererSnapshots)
            if (item.Value.Renderer == null || item.Value.Generation != generation) staleIds.Add(item.Key);
        for (int i = 0; i < staleIds.Count; i++)
        {
            int id = staleIds[i];
            // Renderer removals also lower the matching per-kind count.
            if (rendererSnapshots.TryGetValue(id, out var snapshot)) DecrementKind(snapshot.Kind);
            rendererSnapshots.Remove(id);
        }
        staleIds.Clear();
        foreach (var item in preHiddenRenderers)
            if (item.Value == null) staleIds.Add(item.Key);
        for (int i = 0; i < staleIds.Count; i++) preHiddenRenderers.Remove(staleIds[i]);
        staleIds.Clear();
        foreach (var item in canvasSnapshots)
            if (item.Value.Canvas == null || item.Value.Generation != generation) staleIds.Add(item.Key);
        for (int i = 0; i < staleIds.Count; i++) canvasSnapshots.Remove(staleIds[i]);
    }

    /// <summary>
    /// Immutable record of one hidden renderer. Generation lets cleanup drop entries from an
    /// earlier cycle, and Kind picks which counter to adjust.
    /// </summary>
    private readonly struct RendererSnapshot
    {
        public RendererSnapshot(Renderer renderer, bool originalForceRenderingOff, int generation, VisualKind kind)
        {
            Renderer = renderer;
            OriginalForceRenderingOff = originalForceRenderingOff;
            Generation = generation;
            Kind = kind;
        }

        public Renderer Renderer { get; }
        public bool OriginalForceRenderingOff { get; }
        public int Generation { get; }
        public VisualKind Kind { get; }
    }

    /// <summary>
    /// Immutable record of one disabled canvas and the generation it was registered in.
    /// </summary>
    private readonly struct CanvasSnapshot
    {
        public CanvasSnapshot(Canvas canvas, bool originalEnabled, int generation)
        {
            Canvas = canvas;
            OriginalEnabled = originalEnabled;
            Generation = generation;
        }

        public Canvas Canvas { get; }
        public bool OriginalEnabled { get; }
        public int Generation { get; }
    }

    /// <summary>
    /// Any kind other than Track or Planet counts as HUD; DecrementKind follows the same mapping.
    /// </summary>
    private void IncrementKind(VisualKind kind)
    {
        if (kind == VisualKind.Track) trackRendererCount++;
        else if (kind == VisualKind.Planet) planetRendererCount++;
        else hudRendererCount++;
    }

    private void DecrementKind(VisualKind kind)
    {
        if (kind == VisualKind.Track) trackRendererCount--;
        else if (kind == VisualKind.Planet) planetRendererCount--;
        else hudRendererCount--;
    }
}
