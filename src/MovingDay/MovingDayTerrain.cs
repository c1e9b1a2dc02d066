/*
 * Moves terrain height and paint edits from one spot to another around a pivot. It reads and
 * writes the game's TerrainComp and Heightmap internals through reflection. CaptureTerrain samples
 * a disk around the old pivot and records each edited vertex, and each vertex under a piece, as an
 * offset from the pivot. ApplyTerrain rotates those offsets by a yaw and writes recomputed deltas
 * at the target, and ClearTerrain resets the same offsets at the source; both add every compiler
 * they touch to a shared set. RebuildTerrain then regenerates and saves that set, and Capture must
 * run before Clear because Clear zeroes the values Capture reads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MovingDay {
    public class MovingDayTerrain {
        /// <summary>
        /// Reads a public or private instance field by name. Returns default(T) when the object is
        /// null or no such field exists on its runtime type; a field of another type makes the cast
        /// throw.
        /// </summary>
        private static T GetField<T>(object obj, string name) {
            if (obj == null) return default(T);
            FieldInfo field = obj.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return field != null ? (T)field.GetValue(obj) : default(T);
        }

        /// <summary>
        /// Invokes an instance method by name and ignores any return value. A missing method is
        /// only logged as a warning and does not throw.
        /// </summary>
        private static void CallMethod(object obj, string name, params object[] args) {
            if (obj == null) return;
            MethodInfo method = obj.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (method != null) {
                ParameterInfo[] parameters = method.GetParameters();
                // When fewer arguments are passed than the method declares, the rest are filled
                // from the declared defaults. For example, a method (bool, int x = 3) called with
                // {true} runs as (true, 3).
                if (parameters.Length > 0 && (args == null || args.Length < parameters.Length)) {
                    object[] newArgs = new object[parameters.Length];
                    int len = args != null ? args.Length : 0;
                    for (int i = 0; i < len; i++) newArgs[i] = args[i];
                    for (int i = len; i < parameters.Length; i++) {
                        // DBNull.Value marks a parameter with no default value, so null is passed
                        // for it instead.
                        newArgs[i] = parameters[i].DefaultValue != DBNull.Value ? parameters[i].DefaultValue : null;
                    }
                    method.Invoke(obj, newArgs);
                } else {
                    method.Invoke(obj, args);
                }
            } else {
                UnityEngine.Debug.LogWarning("[MovingDay] CallMethod: method '" + name + "' not found on " + obj.GetType().Name);
            }
        }

        /// <summary>
        /// Gets the terrain base height at a point by invoking the heightmap's GetWorldBaseHeight,
        /// which returns a bool and writes the height to an out parameter. It uses the given
        /// heightmap, or looks one up at the point when none is given. Returns false when no
        /// heightmap or method is found, and height is then left at pos.y.
        /// </summary>
        private static bool GetWorldBaseHeightReflection(Heightmap hmap, Vector3 pos, out float height) {
            height = pos.y;
            Heightmap target = hmap;
            if (target == null) {
                target = Heightmap.FindHeightmap(pos);
            }
            if (target == null) return false;

            MethodInfo getWorldBaseHeight = typeof(Heightmap).GetMethod("GetWorldBaseHeight", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (getWorldBaseHeight != null) {
                // The out parameter is read back from args[1] after Invoke. The 0f is only its
                // initial slot value.
                object[] args = new object[] { pos, 0f };
                bool success = (bool)getWorldBaseHeight.Invoke(target, args);
                height = (float)args[1];
                // If the given heightmap cannot answer, it retries once with whichever heightmap
                // is found at the point, when that is a different one.
                if (!success) {
                    Heightmap altHmap = Heightmap.FindHeightmap(pos);
                    if (altHmap != null && altHmap != target) {
                        success = (bool)getWorldBaseHeight.Invoke(altHmap, args);
                        height = (float)args[1];
                    }
                }
                return success;
            }
            return false;
        }

        /// <summary>
        /// Gives the base terrain height under a point, or the point's own y when no height can be
        /// found.
        /// </summary>
        public static float GetBaseHeight(Vector3 pos) {
            float h = pos.y;
            if (GetWorldBaseHeightReflection(null, pos, out h)) {
                return h;
            }
            return pos.y;
        }

        /// <summary>
        /// Returns the terrain compiler already covering the point, or else makes one through the
        /// heightmap's private GetAndCreateTerrainCompiler. Returns null and logs a warning when no
        /// heightmap is found or the method is missing.
        /// </summary>
        public static TerrainComp GetOrCreateTerrainComp(Vector3 pos) {
            TerrainComp comp = TerrainComp.FindTerrainCompiler(pos);
            if (comp != null) return comp;

            Heightmap hmap = Heightmap.FindHeightmap(pos);
            if (hmap == null) {
                UnityEngine.Debug.LogWarning("[MovingDay] GetOrCreateTerrainComp: heightmap not found at " + pos);
                return null;
            }
            MethodInfo getAndCreate = typeof(Heightmap).GetMethod("GetAndCreateTerrainCompiler", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (getAndCreate != null) {
                comp = (TerrainComp)getAndCreate.Invoke(hmap, null);
                UnityEngine.Debug.Log("[MovingDay] Created new TerrainComp for zone at " + pos + ": " + (comp != null ? comp.name : "null"));
                return comp;
            }

            UnityEngine.Debug.LogWarning("[MovingDay] GetOrCreateTerrainComp: GetAndCreateTerrainCompiler reflection failed!");
            return null;
        }

        /// <summary>
        /// Does the same as GetOrCreateTerrainComp for a heightmap that is already known, without a
        /// lookup or logging. Returns null for a null heightmap or a missing method.
        /// </summary>
        public static TerrainComp GetOrCreateCompilerForHeightmap(Heightmap hmap) {
            if (hmap == null) return null;
            MethodInfo getAndCreate = typeof(Heightmap).GetMethod("GetAndCreateTerrainCompiler", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (getAndCreate != null) {
                return (TerrainComp)getAndCreate.Invoke(hmap, null);
            }
            return null;
        }

        /// <summary>
        /// Builds a snapshot of the vertices around the pivot that have height or paint edits or
        /// that lie under a piece. Each entry keeps its sample offset from the pivot (not the
        /// vertex's exact position), its deltas and paint, and the untouched base height there.
        /// </summary>
        public static List<TerrainPoint> CaptureTerrain(Vector3 pivotPos, float radius, List<Vector3> piecePositions) {
            List<TerrainPoint> snapshot = new List<TerrainPoint>();
            // The square from -extent to extent covers the circle. For example, radius 3 gives 13
            // samples per axis at 0.5 spacing, so 169 candidates before the circle test.
            int extent = Mathf.CeilToInt(radius);

            UnityEngine.Debug.Log("[MovingDay] CaptureTerrain: pivot=" + pivotPos + " radius=" + radius);

            HashSet<long> visitedVertices = new HashSet<long>();

            // 0.5 is exact in binary floating point, so repeated addition lands exactly on extent
            // and the last row and column are included.
            float step = 0.5f;
            // With no piece positions, only vertices that are already edited are captured.
            if (piecePositions == null) {
                piecePositions = new List<Vector3>();
            }

            for (float dx = -extent; dx <= extent; dx += step) {
                for (float dz = -extent; dz <= extent; dz += step) {
                    if (dx * dx + dz * dz > radius * radius) continue;

                    Vector3 vertWorld = pivotPos + new Vector3(dx, 0f, dz);
                    
                    bool isInFootprint = false;
                    foreach (Vector3 pPos in piecePositions) {
                        float pdx = pPos.x - vertWorld.x;
                        float pdz = pPos.z - vertWorld.z;
                        // 6.25 is 2.5 squared, so a sample counts as footprint when it is within
                        // 2.5 units of any piece in the XZ plane.
                        if (pdx * pdx + pdz * pdz < 6.25f) {
                            isInFootprint = true;
                            break;
                        }
                    }

                    // Lookup may create a compiler for a zone that has none, so capture alone can
                    // add compilers.
                    TerrainComp comp = GetOrCreateTerrainComp(vertWorld);
                    if (comp == null) {
                        continue;
                    }

                    Heightmap hmap = GetField<Heightmap>(comp, "m_hmap");
                    if (hmap == null) {
                        continue;
                    }

                    int vertX, vertY;
                    hmap.WorldToVertex(vertWorld, out vertX, out vertY);

                    int width = GetField<int>(comp, "m_width");
                    int gridW = width + 1;
                    // A compiler of width w holds (w+1) by (w+1) vertices, so indices 0 through w
                    // are valid on both axes.
                    if (vertX < 0 || vertX > width || vertY < 0 || vertY > width) {
                        continue;
                    }

                    int idx = vertY * gridW + vertX;
                    // The key combines the compiler and the vertex index, so a vertex hit by
                    // several 0.5-step samples is captured only once.
                    long uniqueId = comp.GetInstanceID() * 100000L + idx;
                    if (visitedVertices.Contains(uniqueId)) {
                        continue;
                    }
                    visitedVertices.Add(uniqueId);

                    bool[] modifiedHeight = GetField<bool[]>(comp, "m_modifiedHeight");
                    bool[] modifiedPaint = GetField<bool[]>(comp, "m_modifiedPaint");
                    bool isModifiedH = modifiedHeight != null && idx < modifiedHeight.Length && modifiedHeight[idx];
                    bool isModifiedP = modifiedPaint != null && idx < modifiedPaint.Length && modifiedPaint[idx];

                    // Untouched vertices outside the footprint carry nothing to move.
                    if (!isModifiedH && !isModifiedP && !isInFootprint) {
                        continue;
                    }

                    float[] levelDelta = GetField<float[]>(comp, "m_levelDelta");
                    float[] smoothDelta = GetField<float[]>(comp, "m_smoothDelta");
                    Color[] paintMask = GetField<Color[]>(comp, "m_paintMask");

                    // The base height is kept so ApplyTerrain can rebuild the absolute height as
                    // base plus level delta plus smooth delta.
                    float oldBase = 0f;
                    GetWorldBaseHeightReflection(hmap, vertWorld, out oldBase);

                    TerrainPoint tp = new TerrainPoint();
                    tp.relX = dx;
                    tp.relZ = dz;
                    tp.levelDelta = (levelDelta != null && idx < levelDelta.Length) ? levelDelta[idx] : 0f;
                    tp.smoothDelta = (smoothDelta != null && idx < smoothDelta.Length) ? smoothDelta[idx] : 0f;
                    tp.paintMask = (paintMask != null && idx < paintMask.Length) ? paintMask[idx] : Color.clear;
                    // Footprint vertices are flagged as height-modified even when unedited, so the
                    // ground under the pieces is written at the target.
                    tp.modifiedHeight = isModifiedH || isInFootprint;
                    tp.modifiedPaint = isModifiedP;
                    tp.oldBaseHeight = oldBase;

                    snapshot.Add(tp);
                }
            }

            UnityEngine.Debug.Log("[MovingDay] Captured " + snapshot.Count + " modified/footprint terrain vertices.");
            return snapshot;
        }

        /// <summary>
        /// Writes the snapshot at the target pivot after rotating each offset by yawRad. Every
        /// heightmap within 0.1 of a point is written, so vertices on zone borders change on both
        /// sides. Each compiler is added to affectedComps, which must be non-null, and the set is
        /// handed to RebuildTerrain afterwards.
        /// </summary>
        public static void ApplyTerrain(Vector3 oldPivotPos, Vector3 targetPivotPos, float yawRad, List<TerrainPoint> snapshot, ref HashSet<TerrainComp> affectedComps) {
            if (snapshot == null || snapshot.Count == 0) return;

            float cosA = Mathf.Cos(yawRad);
            float sinA = Mathf.Sin(yawRad);

            UnityEngine.Debug.Log("[MovingDay] ApplyTerrain: oldPivot=" + oldPivotPos + " targetPivot=" + targetPivotPos + " yawRad=" + yawRad + " snapshotCount=" + snapshot.Count);

            int totalVerts = 0;
            List<Heightmap> nearbyHeightmaps = new List<Heightmap>();

            foreach (TerrainPoint tp in snapshot) {
                // Rotation about Y: with yaw pi/2, offset (1, 0) becomes (0, -1).
                float rotX = tp.relX * cosA + tp.relZ * sinA;
                float rotZ = -tp.relX * sinA + tp.relZ * cosA;

                Vector3 targetVertWorld = targetPivotPos + new Vector3(rotX, 0f, rotZ);

                nearbyHeightmaps.Clear();
                Heightmap.FindHeightmap(targetVertWorld, 0.1f, nearbyHeightmaps);

                foreach (Heightmap hmapToApply in nearbyHeightmaps) {
                    if (hmapToApply == null) continue;

                    TerrainComp comp = GetOrCreateCompilerForHeightmap(hmapToApply);
                    if (comp == null) {
                        continue;
                    }

                    affectedComps.Add(comp);

                    int vertX = 0, vertY = 0;
                    hmapToApply.WorldToVertex(targetVertWorld, out vertX, out vertY);

                    int width = GetField<int>(comp, "m_width");
                    int gridW = width + 1;
                    if (vertX < 0 || vertX > width || vertY < 0 || vertY > width) {
                        continue;
                    }

                    int idx = vertY * gridW + vertX;

                    // The old absolute height is kept at the same offset from the pivot's y. For
                    // example, base 30, level 1, smooth 0 and old pivot y 31 give offset 0. With
                    // target pivot y 50 and target base 45, the new level delta is 5.
                    float absHeightToRestore = tp.oldBaseHeight + tp.levelDelta + tp.smoothDelta;
                    float relToOldPivot = absHeightToRestore - oldPivotPos.y;
                    float newAbsHeight = targetPivotPos.y + relToOldPivot;

                    float targetBaseHeight = 0f;
                    GetWorldBaseHeightReflection(hmapToApply, targetVertWorld, out targetBaseHeight);

                    float newRelDelta = newAbsHeight - targetBaseHeight;
                    // Deltas are limited to the range -8 to 8, so a large height difference
                    // between the two sites is cut off at that range.
                    newRelDelta = Mathf.Clamp(newRelDelta, -8f, 8f);

                    float[] levelDelta = GetField<float[]>(comp, "m_levelDelta");
                    float[] smoothDelta = GetField<float[]>(comp, "m_smoothDelta");
                    bool[] modifiedHeight = GetField<bool[]>(comp, "m_modifiedHeight");

                    if (tp.modifiedHeight) {
                        if (levelDelta != null && idx < levelDelta.Length) levelDelta[idx] = newRelDelta;
                        // The smooth delta was folded into the new level delta, so it is zeroed to
                        // keep it from being added twice.
                        if (smoothDelta != null && idx < smoothDelta.Length) smoothDelta[idx] = 0f;
                        if (modifiedHeight != null && idx < modifiedHeight.Length) modifiedHeight[idx] = true;
                    }

                    if (tp.modifiedPaint) {
                        Color[] paintMask = GetField<Color[]>(comp, "m_paintMask");
                        bool[] modifiedPaint = GetField<bool[]>(comp, "m_modifiedPaint");
                        if (paintMask != null && idx < paintMask.Length) paintMask[idx] = tp.paintMask;
                        if (modifiedPaint != null && idx < modifiedPaint.Length) modifiedPaint[idx] = true;
                    }

                    // Counts once per heightmap written, so border vertices are counted more than
                    // once.
                    totalVerts++;
                }
            }

            UnityEngine.Debug.Log("[MovingDay] ApplyTerrain applied " + totalVerts + " vertices to destination (including overlaps).");
        }

        /// <summary>
        /// Resets the snapshot's vertices at the source location, using the unrotated offsets from
        /// the old pivot. Height entries lose their deltas and flag, and paint entries return to
        /// Color.clear and unflagged. Touched compilers are added to affectedComps, which must be
        /// non-null.
        /// </summary>
        public static void ClearTerrain(Vector3 oldPivotPos, List<TerrainPoint> snapshot, ref HashSet<TerrainComp> affectedComps) {
            if (snapshot == null || snapshot.Count == 0) return;

            int totalVerts = 0;
            List<Heightmap> oldHmaps = new List<Heightmap>();

            foreach (TerrainPoint tp in snapshot) {
                Vector3 vertWorld = oldPivotPos + new Vector3(tp.relX, 0f, tp.relZ);
                oldHmaps.Clear();
                Heightmap.FindHeightmap(vertWorld, 0.1f, oldHmaps);

                foreach (Heightmap hmap in oldHmaps) {
                    if (hmap == null) continue;

                    TerrainComp comp = GetOrCreateCompilerForHeightmap(hmap);
                    if (comp == null) {
                        continue;
                    }

                    affectedComps.Add(comp);

                    int oldVertX = 0, oldVertY = 0;
                    hmap.WorldToVertex(vertWorld, out oldVertX, out oldVertY);

                    int oldWidth = GetField<int>(comp, "m_width");
                    int oldGridW = oldWidth + 1;
                    if (oldVertX < 0 || oldVertX > oldWidth || oldVertY < 0 || oldVertY > oldWidth) {
                        continue;
                    }

                    int oldIdx = oldVertY * oldGridW + oldVertX;

                    if (tp.modifiedHeight) {
                        float[] levelDelta = GetField<float[]>(comp, "m_levelDelta");
                        float[] smoothDelta = GetField<float[]>(comp, "m_smoothDelta");
                        bool[] modifiedHeight = GetField<bool[]>(comp, "m_modifiedHeight");
                        if (levelDelta != null && oldIdx < levelDelta.Length) levelDelta[oldIdx] = 0f;
                        if (smoothDelta != null && oldIdx < smoothDelta.Length) smoothDelta[oldIdx] = 0f;
                        if (modifiedHeight != null && oldIdx < modifiedHeight.Length) modifiedHeight[oldIdx] = false;
                    }

                    if (tp.modifiedPaint) {
                        Color[] paintMask = GetField<Color[]>(comp, "m_paintMask");
                        bool[] modifiedPaint = GetField<bool[]>(comp, "m_modifiedPaint");
                        if (paintMask != null && oldIdx < paintMask.Length) paintMask[oldIdx] = Color.clear;
                        if (modifiedPaint != null && oldIdx < modifiedPaint.Length) modifiedPaint[oldIdx] = false;
                    }

                    totalVerts++;
                }
            }

            UnityEngine.Debug.Log("[MovingDay] Reverted " + totalVerts + " terrain vertices at source location (including overlaps).");
        }

        /// <summary>
        /// Writes an instance field by name. A null object or a missing field is ignored silently.
        /// </summary>
        private static void SetField(object obj, string name, object val) {
            if (obj == null) return;
            FieldInfo field = obj.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null) field.SetValue(obj, val);
        }

        /// <summary>
        /// Serializes the compiler's state and stores it compressed on its ZDO under the TCData
        /// key. The layout is version 1, operation count, last op point and radius, then the height
        /// array length with each flag followed by level and smooth when set, then the paint array
        /// length with each flag followed by RGBA when set. It returns early without a valid view
        /// or ZDO, and any exception is logged.
        /// </summary>
        private static void ForceSaveTerrainComp(TerrainComp tc) {
            ZNetView nview = GetField<ZNetView>(tc, "m_nview");
            if (nview == null || !nview.IsValid()) return;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;

            try {
                // Ownership is taken by this session before the ZDO is written.
                if (zdo.GetOwner() != ZDOMan.GetSessionID()) {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                }

                ZPackage pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(GetField<int>(tc, "m_operations"));
                pkg.Write(GetField<Vector3>(tc, "m_lastOpPoint"));
                pkg.Write(GetField<float>(tc, "m_lastOpRadius"));

                bool[] modifiedHeight = GetField<bool[]>(tc, "m_modifiedHeight");
                float[] levelDelta = GetField<float[]>(tc, "m_levelDelta");
                float[] smoothDelta = GetField<float[]>(tc, "m_smoothDelta");
                if (modifiedHeight != null) {
                    pkg.Write(modifiedHeight.Length);
                    for (int i = 0; i < modifiedHeight.Length; i++) {
                        pkg.Write(modifiedHeight[i]);
                        if (modifiedHeight[i]) {
                            pkg.Write(levelDelta != null && i < levelDelta.Length ? levelDelta[i] : 0f);
                            pkg.Write(smoothDelta != null && i < smoothDelta.Length ? smoothDelta[i] : 0f);
                        }
                    }
                } else {
                    // A missing array is written as length 0, so a reader finds no entries for it.
                    pkg.Write(0);
                }

                bool[] modifiedPaint = GetField<bool[]>(tc, "m_modifiedPaint");
                Color[] paintMask = GetField<Color[]>(tc, "m_paintMask");
                if (modifiedPaint != null) {
                    pkg.Write(modifiedPaint.Length);
                    for (int i = 0; i < modifiedPaint.Length; i++) {
                        pkg.Write(modifiedPaint[i]);
                        if (modifiedPaint[i]) {
                            Color col = paintMask != null && i < paintMask.Length ? paintMask[i] : Color.clear;
                            pkg.Write(col.r);
                            pkg.Write(col.g);
                            pkg.Write(col.b);
                            pkg.Write(col.a);
                        }
                    }
                } else {
                    pkg.Write(0);
                }

                byte[] data = pkg.GetArray();
                byte[] compressed = Utils.Compress(data);

                // Uses the game's own key hash when the static field exists, and otherwise hashes
                // the same name.
                FieldInfo sTCDataField = typeof(ZDOVars).GetField("s_TCData", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                int sTCDataHash = sTCDataField != null ? (int)sTCDataField.GetValue(null) : "TCData".GetStableHashCode();

                zdo.Set(sTCDataHash, compressed);
                // The ZDO's new revision is stored back on the compiler, so RebuildTerrain's
                // revision check matches after this save.
                uint revision = zdo.DataRevision;
                SetField(tc, "m_lastDataRevision", revision);

                UnityEngine.Debug.Log("[MovingDay] Force-saved TerrainComp " + tc.name + " to ZDO directly. Revision=" + revision);
            } catch (Exception ex) {
                UnityEngine.Debug.LogError("[MovingDay] Error in ForceSaveTerrainComp: " + ex.Message);
            }
        }

        /// <summary>
        /// For each collected compiler, it claims ownership, regenerates and pokes its heightmap,
        /// and calls its Save. When the compiler's recorded data revision still differs from the
        /// ZDO's, the data is written directly through ForceSaveTerrainComp. An error in one zone
        /// is logged, and the loop goes on to the next zone.
        /// </summary>
        public static void RebuildTerrain(HashSet<TerrainComp> affectedComps) {
            if (affectedComps == null || affectedComps.Count == 0) return;

            foreach (TerrainComp comp in affectedComps) {
                if (comp == null) continue;

                try {
                    ZNetView nview = GetField<ZNetView>(comp, "m_nview");
                    if (nview != null && nview.IsValid() && !nview.IsOwner()) {
                        nview.ClaimOwnership();
                    }
                    Heightmap hmap = GetField<Heightmap>(comp, "m_hmap");
                    if (hmap != null) {
                        hmap.Regenerate();
                        hmap.Poke(true, false);
                    }
                    // Save is given false as its single argument, and CallMethod fills any further
                    // declared parameters from their defaults.
                    CallMethod(comp, "Save", false);

                    uint rev1 = GetField<uint>(comp, "m_lastDataRevision");
                    uint rev2 = 0;
                    if (nview != null && nview.IsValid()) {
                        ZDO zdo = nview.GetZDO();
                        if (zdo != null) {
                            rev2 = zdo.DataRevision;
                        }
                    }
                    
                    // Unequal revisions mean Save did not record the current ZDO data, so the
                    // direct write is used.
                    if (rev1 != rev2) {
                        ForceSaveTerrainComp(comp);
                    }

                    UnityEngine.Debug.Log("[MovingDay] Rebuilt and saved terrain zone: " + comp.name);
                }
                catch (Exception e) {
                    UnityEngine.Debug.LogError("[MovingDay] Error rebuilding terrain zone: " + e.Message);
                }
            }
        }
    }
}
