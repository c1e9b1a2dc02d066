// Stand-in for the Unity engine's renderer options and level-of-detail groups as the IL2CPP game
// hands them out (Renderer shadow/probe settings, LODGroup with its LOD levels, sub-mesh count),
// and the look-ups that take an IL2CPP runtime type (GameObject.AddComponent, Resources).
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer
    {
        public ShadowCastingMode shadowCastingMode { get => (ShadowCastingMode)shadowCastingModeValue; set => shadowCastingModeValue = (int)value; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
    }

    /// <summary>One detail level: the renderers drawn at it.</summary>
    public class LOD : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<Renderer> renderers;
    }

    /// <summary>Switches between detail levels; level 0 is the most detailed.</summary>
    public partial class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];
        public Il2CppReferenceArray<LOD> GetLODs() => (LOD[])_lods.Clone();
    }

    public partial class Mesh
    {
        public int subMeshCount { get; set; } = 1;
    }

    public partial class GameObject
    {
        public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.Managed);
    }

    public static partial class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) => FindObjectsOfTypeAll(type.Managed);
    }
}
