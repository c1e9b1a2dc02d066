// Stand-in for the parts of Unity's rendering that the IL2CPP plug-in sets: the renderer options
// (UnityEngine.Rendering) and the visual effect component (UnityEngine.VFX).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
}

namespace UnityEngine.VFX
{
    /// <summary>A particle effect; Reinit restarts it from where it stands now.</summary>
    public class VisualEffect : Behaviour
    {
        public int reinitCount;
        public Vector3 emitterPosition;

        public void Reinit()
        {
            reinitCount++;
            emitterPosition = transform.position;
        }
    }
}
