/*
 * Puts a cube box on the clear or the blocked material, as ApplyCloneMaterials does for clones: with
 * no material for the wanted state the cube is hidden, and a material already shown is not
 * assigned again.
 */
using UnityEngine;

namespace AskaMovingDay
{
    static partial class AnnexOverlay
    {
        static void ApplyMaterial(Renderer renderer, bool blocked)
        {
            var material = blocked ? _blockedMaterial : _clearMaterial;
            if (material == null)
            {
                if (renderer.enabled) renderer.enabled = false;
                return;
            }
            var shared = renderer.sharedMaterial;
            if (shared == null || shared.Pointer != material.Pointer) renderer.sharedMaterial = material;
            if (!renderer.enabled) renderer.enabled = true;
        }
    }
}
