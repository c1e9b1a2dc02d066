// Stand-in for the IL2CPP interop layer's object base. In the real game every managed proxy wraps a
// native IL2CPP object; here the objects are plain managed ones, so a cast is a managed type test
// and the "native pointer" is a number handed out once per object.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _nextPointer;
        private IntPtr _pointer;

        protected Il2CppObjectBase() { }
        protected Il2CppObjectBase(IntPtr pointer) { _pointer = pointer; }

        /// <summary>The object's identity, the same for every reference to one object.</summary>
        public IntPtr Pointer
        {
            get
            {
                if (_pointer == IntPtr.Zero) _pointer = new IntPtr(Interlocked.Increment(ref _nextPointer));
                return _pointer;
            }
        }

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

        /// <summary>The runtime type of the object, as the IL2CPP domain sees it.</summary>
        public Type GetIl2CppType() => new Type(GetType());
    }
}
