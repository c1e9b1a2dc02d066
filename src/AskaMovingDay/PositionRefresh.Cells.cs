/*
 * The two refresh steps of PositionRefresh.Run that key on where a structure stands: the world
 * cell each structure under the moved root is filed in, and the neighbour records that score
 * listeners keep of the moved structures.
 */
using System.Collections.Generic;
using SandSailorStudio;
using SSSGame;
using UnityEngine;

namespace AskaMovingDay
{
    internal static partial class PositionRefresh
    {
        private static string RefreshWorldCells(MovedRoot moved)
        {
            if (!GameManagers.TryGet<WorldDataManager>(out WorldDataManager data) || data == null)
                return "there is no WorldDataManager.";
            List<string> changes = new List<string>();
            foreach (Structure structure in moved.Root.GetComponentsInChildren<Structure>(true))
            {
                if (structure == null)
                    continue;
                Vector3 at = structure.transform.position;
                WorldDataCell before = structure._cell;
                WorldDataCell after = data.OpenCell(at.x, at.z, DataAccessMode.Create);
                // Il2Cpp wrappers are compared by native pointer, because two separate wrapper
                // objects can stand for the same game cell.
                if (after == null || (before != null && before.Pointer == after.Pointer))
                    continue;
                data.FileStructure(structure, after);
                changes.Add($"'{SafeName(structure)}' {FmtCell(before)}->{FmtCell(after)}");
            }
            return changes.Count == 0
                ? "every structure is already filed in its cell."
                : $"filed {changes.Count} structure(s) in their new cells [{string.Join(" ", changes)}].";
        }

        private static string RefreshNeighbourScores(MovedRoot moved)
        {
            Structure[] own = moved.Root.GetComponentsInChildren<Structure>(true);
            int listeners = 0;
            List<string> changes = new List<string>();
            foreach (StructureScoreManager scorer in UnityEngine.Object.FindObjectsOfType<StructureScoreManager>())
            {
                if (scorer == null || !Listens(scorer))
                    continue;
                listeners++;
                foreach (Structure structure in own)
                {
                    if (structure == null)
                        continue;
                    // A record of the old site goes as the game drops a removed structure's, and the
                    // game's own check of an added structure decides whether the new site counts.
                    int before = Occurrences(scorer, structure);
                    if (before > 0)
                        scorer._OnStructureRemoved(structure);
                    scorer._OnStructureAdded(structure);
                    int after = Occurrences(scorer, structure);
                    if (after != before)
                        changes.Add($"'{SafeName(structure)}' {before}->{after} in '{SafeName(scorer.OwnerStructure)}'");
                }
            }
            return $"re-checked the moved structure(s) in {listeners} listening score(s) [{string.Join(" ", changes)}].";
        }
    }
}
