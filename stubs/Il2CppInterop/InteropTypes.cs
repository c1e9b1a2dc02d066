// Stand-in for the IL2CPP interop layer's object base. In the real game every managed proxy wraps a
// native IL2CPP object; here the objects are plain managed ones, so a cast is a managed type test.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        protected Il2CppObjectBase() { }
        protected Il2CppObjectBase(IntPtr pointer) { }

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"Can't cast {GetType().Name} to {typeof(T).Name}");

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }
}
