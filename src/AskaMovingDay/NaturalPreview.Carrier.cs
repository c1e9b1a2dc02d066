/*
 * Keeps the game's own ghost (the carrier the ghost session places) out of sight while the natural
 * preview is drawn in its stead. Its renderers are found once per ghost instance.
 */
using UnityEngine;

namespace AskaMovingDay
{
    internal static partial class NaturalPreview
    {
        private static void HideCarrier()
        {
            var ghost = GhostSession.GhostPreviewInstance;
            if (ghost == null)
            {
                return;
            }
            if (ghost.Pointer != _carrierGhost)
            {
                _carrierGhost = ghost.Pointer;
                _carrierRenderers = ghost.GetComponentsInChildren<Renderer>(true);
            }
            for (int i = 0; _carrierRenderers != null && i < _carrierRenderers.Length; i++)
            {
                var renderer = _carrierRenderers[i];
                if (renderer != null && renderer.enabled)
                {
                    renderer.enabled = false;
                }
            }
        }
    }
}
