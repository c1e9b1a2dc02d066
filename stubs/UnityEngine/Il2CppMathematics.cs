// Stand-in for Unity.Mathematics: the float3 vector and the half-precision float.
namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct half
    {
        public System.Half value;
        public half(float v) { value = (System.Half)v; }
        public static implicit operator float(half h) => (float)h.value;
    }
}
