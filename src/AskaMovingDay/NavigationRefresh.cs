/*
 * Rebuilds pathfinding for a structure after it moved. Run gathers navigation structures, links
 * and samplers under the root, maps their saved original positions through mapPoint, and removes
 * structures and links from the terrain navmesh builder while still at the old place. It then
 * recomputes bounds, sources and any local navmesh, writes the mapped positions back, and
 * localizes each structure so it registers at the new site. Every path returns a summary or reason
 * string instead of throwing, and TryGetBuilder gates all builder work on this peer having a
 * builder.
 */
using SandSailorStudio;
using SSSGame;
using SSSGame.Pathfinding;
using UnityEngine;

namespace AskaMovingDay;

internal static class NavigationRefresh
{
    /// <summary>
    /// Returns the builder with why null, or null with the first failing reason; the checks run in
    /// order so a missing manager is never dereferenced.
    /// </summary>
    internal static TerrainNavmeshBuilder TryGetBuilder(out string why)
    {
        why = null;

        if (!GameManagers.TryGet(out PathfindingManager manager) || manager == null)
            why = "there is no PathfindingManager";
        else if (!manager.generateNavMesh)
            why = "this peer does not generate navmesh";
        else if (manager.TerrainBuilder == null)
            why = "the PathfindingManager has no TerrainBuilder";

        return why == null ? manager.TerrainBuilder : null;
    }

    /// <summary>
    /// Root must not be null; the result is always a human-readable summary.
    /// </summary>
    internal static string Run(
        Structure root,
        System.Func<Vector3, Vector3> mapPoint)
    {
        var structures = root.GetComponentsInChildren<NavMeshStructure>(true);
        var links = root.GetComponentsInChildren<NavLink>(true);
        // Inactive children are included, and a null array counts as zero.
        int totalStructures = structures == null ? 0 : structures.Length;
        int totalLinks = links == null ? 0 : links.Length;

        // Returns before asking for a builder, so nothing is touched when there is nothing to
        // move.
        if (totalStructures == 0 && totalLinks == 0)
            return "no navigation component or link under the root.";

        var builder = TryGetBuilder(out string why);
        if (builder == null)
            return $"{totalStructures} navigation component(s), but {why}.";

        // Mapped values are captured before any removal or rebuild and written back afterwards, so
        // each link's stored origin ends up as mapPoint's result whatever the calls in between do
        // to it; null slots stay zero and are skipped later.
        var mappedLinkPositions = new Vector3[totalLinks];
        for (int i = 0; i < totalLinks; i++)
        {
            if (links[i] != null)
                mappedLinkPositions[i] = mapPoint(links[i].originalPosition);
        }

        var samplers = root.GetComponentsInChildren<NavMeshSampler>(true);
        int totalSamplers = samplers == null ? 0 : samplers.Length;
        var samplerPositions = new Vector3[totalSamplers];
        // Only initialized samplers are mapped; the write-back checks the same condition.
        for (int i = 0; i < totalSamplers; i++)
        {
            if (samplers[i] != null && samplers[i]._initialized)
                samplerPositions[i] = mapPoint(samplers[i]._initialPosition);
        }

        var navigations = new System.Collections.Generic.List<StructureNavigation>();
        int skipped = 0;
        // NavMeshStructure entries that are not StructureNavigation are only counted as skipped
        // and take no further part.
        for (int i = 0; i < totalStructures; i++)
        {
            var navigation = structures[i] == null
                ? null
                : structures[i].TryCast<StructureNavigation>();

            if (navigation == null)
            {
                skipped++;
                continue;
            }

            navigations.Add(navigation);
        }

        // The cost is removed under OLD coordinates, while the grid still
        // matches the cost it was built with.
        int unregistered = 0;
        foreach (var navigation in navigations)
        {
            // Only structures with initialized bounds and at least one source are treated as
            // registered, so only those are removed; the same test counts re-registration later.
            if (!navigation._boundsInitialized || navigation._sourceGos == null
                || navigation._sourceGos.Count == 0)
                continue;

            builder.RemoveStructure(new INavMeshStructure(navigation.Pointer));
            unregistered++;
        }

        int unregisteredLinks = 0;
        for (int i = 0; i < totalLinks; i++)
        {
            var link = links[i];
            // Only localized links are taken out of the builder and then removed on the link
            // itself.
            if (link != null && link._localized)
            {
                builder.RemoveLink(link);
                link.Remove();
                unregisteredLinks++;
            }
        }

        // Links owned by a navigation are tracked by native pointer rather than wrapper object, so
        // they are not updated a second time below.
        var handledLinks = new System.Collections.Generic.HashSet<System.IntPtr>();
        int rebaked = 0;
        foreach (var navigation in navigations)
        {
            // Clearing the flag makes _PrecalculateFullBounds recompute the bounds at the new
            // transform.
            navigation._boundsInitialized = false;
            navigation._PrecalculateFullBounds();
            navigation.ConstructLocalSourcesAsParent();

            // Structures with a local navmesh get their data removed and re-added, ownership set
            // when the instance is valid, and a rebake started.
            if (navigation.generateLocalNavMesh)
            {
                navigation.RemoveData();
                navigation.AddData();

                var instance = navigation._navMeshDataInstance;
                if (instance.valid)
                    instance.owner = navigation;

                navigation.UpdateLocalNavMesh();
                rebaked++;
            }

            var childLinks = navigation.links;
            for (int i = 0; childLinks != null && i < childLinks.Count; i++)
            {
                if (childLinks[i] != null)
                    handledLinks.Add(childLinks[i].Pointer);
            }

            navigation._EnableLinksBasedOnLayer(false);
        }

        int movedLinks = 0;
        for (int i = 0; i < totalLinks; i++)
        {
            var link = links[i];
            if (link == null)
                continue;

            // Free links get their transform updated only when active; every non-null link still
            // gets its mapped origin written.
            if (!handledLinks.Contains(link.Pointer) && link.gameObject.activeInHierarchy)
                link.UpdateTransform();

            link.originalPosition = mappedLinkPositions[i];
            movedLinks++;
        }

        int movedSamplers = 0;
        for (int i = 0; i < totalSamplers; i++)
        {
            if (samplers[i] != null && samplers[i]._initialized)
            {
                samplers[i]._initialPosition = samplerPositions[i];
                movedSamplers++;
            }
        }

        // ConstructSources then _LocalizeStructure registers each structure at its new place,
        // counted with the same test used for removal so the two numbers compare.
        int registered = 0;
        foreach (var navigation in navigations)
        {
            navigation.ConstructSources();
            navigation._LocalizeStructure();

            if (navigation._boundsInitialized && navigation._sourceGos != null
                && navigation._sourceGos.Count > 0)
                registered++;
        }

        // For example, 3 structures with one lacking sources report removed 2 of 3 and, if all
        // localize, re-registered 2.
        return $"removed {unregistered} of {navigations.Count} navigation component(s) " +
            $"and {unregisteredLinks} link(s) from the old cells, " +
            $"re-registered {registered} at the new site; " +
            $"started {rebaked} interior rebake(s); updated {movedLinks} link(s) " +
            $"and {movedSamplers} of {totalSamplers} sampler(s); " +
            $"skipped {skipped} that are not a StructureNavigation.";
    }
}
