/*
 * Decides whether a candidate spot for a moved object is blocked by a building. Begin reads the
 * game's placement layer mask once and builds up to sixteen boxes that approximate the object's
 * solid colliders, each in the object's own unscaled space. If no collider qualifies, it builds
 * one box from the drawn bounds instead. Check places those boxes at a given position and
 * rotation, runs a physics overlap for each, and returns PlacementBlocked as soon as a hit passes
 * IsBuildingHit, otherwise Unchecked. Results are cached until the pose moves noticeably, and End
 * clears the boxes, the cache and the lookup between sessions.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using UnityEngine;

namespace AskaMovingDay;

internal static partial class NaturalPlacement
{
    private const string Prefix = "[MovingDay][placement][natural]";
    private const int MaxBoxes = 16;
    private const int HitBufferSize = 64;
    private const int ArrayHeaderPointers = 4;
    /// <summary>
    /// A squared distance, so a move shorter than 0.02 m reuses the cached verdict.
    /// </summary>
    private const float RecheckMetersSqr = 4e-4f;
    /// <summary>
    /// Since the quaternion dot product is the cosine of half the angle between two rotations, this
    /// allows a turn of about half a degree.
    /// </summary>
    private const float RecheckDot = 0.99999f;

    private static Il2CppReferenceArray<Collider> _hits;
    private static bool _rulesRead;
    private static int _mask;
    private static int _structureLayer;

    private static readonly Box[] Boxes = new Box[MaxBoxes];
    /// <summary>
    /// Keyed by native pointer and emptied by End, so entries last only one placement session.
    /// </summary>
    private static readonly Dictionary<nint, bool> IsBuilding = new();

    private static int _boxCount;
    private static Vector3 _scale;
    private static bool _hasVerdict;
    private static Vector3 _checkedPosition;
    private static Quaternion _checkedRotation;
    private static PlacementValidity _verdict;

    internal static bool Begin(WorldItemInstance instance, Vector3 scale, Bounds drawn)
    {
        // Resets any earlier session first, so boxes from a previous object never mix with this
        // one's.
        End();
        if (!TryReadRules())
            return false;

        // Absolute values keep the half-extents non-negative, and a mirrored object still covers
        // the same size.
        _scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));

        var source = instance.Descriptor?.GetSourceObject();
        if (source != null)
            _boxCount = CollectSolidBoxes(source, Boxes);

        if (_boxCount == 0)
        {
            // The drawn bounds are handled like collider boxes: Evaluate scales and rotates their
            // centre and extents with the pose.
            Boxes[0] = new Box { Centre = drawn.center, HalfExtents = drawn.extents, Rotation = Quaternion.identity };
            _boxCount = 1;
        }

        // Allocated once and reused across sessions; Evaluate may swap it for a larger buffer.
        _hits ??= new Il2CppReferenceArray<Collider>(HitBufferSize);
        return true;
    }

    internal static PlacementValidity Check(Vector3 position, Quaternion rotation)
    {
        // Abs is needed because q and -q describe the same rotation but give opposite dot
        // products.
        if (_hasVerdict && (position - _checkedPosition).sqrMagnitude < RecheckMetersSqr
            && Math.Abs(Dot(rotation, _checkedRotation)) > RecheckDot)
            return _verdict;

        var verdict = Evaluate(position, rotation);
        _hasVerdict = true;
        _checkedPosition = position;
        _checkedRotation = rotation;
        _verdict = verdict;
        return verdict;
    }

    internal static void End()
    {
        _boxCount = 0;
        _hasVerdict = false;
        IsBuilding.Clear();
    }

    private static PlacementValidity Evaluate(Vector3 position, Quaternion rotation)
    {
        for (var i = 0; i < _boxCount; i++)
        {
            var box = Boxes[i];
            // The offset is scaled, then rotated, then moved: centre (0,1,0), scale 2, identity
            // rotation and position (5,0,0) give (5,2,0).
            var centre = position + rotation * Vector3.Scale(box.Centre, _scale);
            var halfExtents = Vector3.Scale(box.HalfExtents, _scale);
            var orientation = rotation * box.Rotation;

            var hitCount = Physics.OverlapBoxNonAlloc(
                centre, halfExtents, _hits, orientation, _mask, QueryTriggerInteraction.UseGlobal);
            // A full buffer means more colliders may overlap, so its size doubles (64 to 128) and
            // the query reruns until the count is below the length.
            while (hitCount == _hits.Length)
            {
                _hits = new Il2CppReferenceArray<Collider>(_hits.Length * 2);
                hitCount = Physics.OverlapBoxNonAlloc(
                    centre, halfExtents, _hits, orientation, _mask, QueryTriggerInteraction.UseGlobal);
            }

            for (var h = 0; h < hitCount; h++)
            {
                if (IsBuildingHit(h))
                    return PlacementValidity.PlacementBlocked;
            }
        }

        return PlacementValidity.Unchecked;
    }

    private static bool TryReadRules()
    {
        // Succeeds only once; after a failure _rulesRead stays false, so the next Begin tries
        // again.
        if (_rulesRead)
            return true;

        var mask = 0;
        var toolCount = 0;
        foreach (var tool in Resources.FindObjectsOfTypeAll<PlacementTool>())
        {
            if (tool == null)
                continue;
            toolCount++;
            // The union of every tool's footprint mask, so anything any tool checks is also
            // checked here.
            mask |= tool.footprintCheckMask.value;
        }

        var structureLayer = LayerMask.NameToLayer("Structure");
        var structureVolumeLayer = LayerMask.NameToLayer("StructureVolume");
        // Any missing piece aborts, and Begin then returns false without building boxes.
        if (toolCount == 0 || structureLayer < 0 || structureVolumeLayer < 0)
        {
            Plugin.Log.LogWarning(
                $"{Prefix} the game's placement rules could not be read: {toolCount} placement tool(s), "
                + $"Structure layer {structureLayer}, StructureVolume layer {structureVolumeLayer}.");
            return false;
        }

        // Adds both structure layers to the mask; for example, a Structure layer of 9 adds bit
        // 512.
        _mask = mask | (1 << structureLayer) | (1 << structureVolumeLayer);
        _structureLayer = structureLayer;
        _rulesRead = true;
        return true;
    }

    private static int CollectSolidBoxes(GameObject source, Box[] boxes)
    {
        var count = 0;
        // The boxes end up in the source's local space, so Evaluate can apply the new pose and
        // scale.
        var inverse = source.transform.worldToLocalMatrix;
        var colliders = source.GetComponentsInChildren<Collider>(true);

        foreach (var collider in colliders)
        {
            // Colliders beyond the sixteenth are ignored.
            if (count == boxes.Length)
                break;
            if (collider == null || !collider.enabled || collider.isTrigger
                || !TryLocalBox(collider, out var localCentre, out var localSize))
                continue;

            // Maps the collider's local space into the source's local space.
            var colliderToSource = inverse * collider.transform.localToWorldMatrix;
            var scale = colliderToSource.lossyScale;
            boxes[count++] = new Box
            {
                Centre = colliderToSource.MultiplyPoint3x4(localCentre),
                HalfExtents = new Vector3(
                    Mathf.Abs(localSize.x * scale.x),
                    Mathf.Abs(localSize.y * scale.y),
                    Mathf.Abs(localSize.z * scale.z)) * 0.5f,
                Rotation = colliderToSource.rotation,
            };
        }

        return count;
    }

    private static bool TryLocalBox(Collider collider, out Vector3 centre, out Vector3 size)
    {
        var box = collider.TryCast<BoxCollider>();
        if (box != null)
        {
            centre = box.center;
            size = box.size;
            return true;
        }

        var sphere = collider.TryCast<SphereCollider>();
        if (sphere != null)
        {
            centre = sphere.center;
            // The smallest cube that encloses the sphere.
            size = Vector3.one * (2f * sphere.radius);
            return true;
        }

        var capsule = collider.TryCast<CapsuleCollider>();
        if (capsule != null)
        {
            var diameter = 2f * capsule.radius;
            // A short capsule is still at least as long as it is wide: radius 0.5 and height 0.5
            // give a length of 1.
            var length = Mathf.Max(capsule.height, diameter);
            centre = capsule.center;
            // Direction 0 is the X axis, 2 is Z and any other value is Y; radius 0.5, height 3 and
            // direction 1 give size (1,3,1).
            size = capsule.direction == 0
                ? new Vector3(length, diameter, diameter)
                : capsule.direction == 2
                    ? new Vector3(diameter, diameter, length)
                    : new Vector3(diameter, length, diameter);
            return true;
        }

        var mesh = collider.TryCast<MeshCollider>()?.sharedMesh;
        if (mesh != null)
        {
            // The mesh's own axis-aligned bounds in the collider's local space.
            var bounds = mesh.bounds;
            centre = bounds.center;
            size = bounds.size;
            return true;
        }

        // Any other collider type gives no box and is skipped.
        centre = default;
        size = default;
        return false;
    }

    private static float Dot(Quaternion a, Quaternion b)
        => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

    /// <summary>
    /// One approximating box in the source's local space, before the placement's scale, rotation
    /// and position are applied.
    /// </summary>
    private struct Box
    {
        internal Vector3 Centre;
        internal Vector3 HalfExtents;
        internal Quaternion Rotation;
    }
}
