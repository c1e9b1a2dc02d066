// Stand-in for the parts of Unity's rendering that the IL2CPP plug-in sets: the renderer options
// (UnityEngine.Rendering) and the visual effect component (UnityEngine.VFX).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, ShadowsOnly = 3 }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum LightProbeUsage { Off, BlendProbes }
}

namespace UnityEngine.VFX
{
    /// <summary>A particle effect; Reinit restarts it from where it stands now.</summary>
    public class VisualEffect : Behaviour
    {
        public void Reinit() { }
    }
}
