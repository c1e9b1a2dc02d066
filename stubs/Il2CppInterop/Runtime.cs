// Stand-in for Il2CppInterop.Runtime: IL2CPP arrays, type lookup, delegate conversion and class
// injection. With no native domain, an array wraps a managed array, a type is the managed type,
// and injecting a class checks that it derives from an IL2CPP type.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the IL2CPP delegate type that carries it.</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate managed) where TIl2Cpp : Il2CppSystem.Delegate
        {
            if (managed == null) throw new ArgumentNullException(nameof(managed));
            return (TIl2Cpp)Activator.CreateInstance(typeof(TIl2Cpp), managed);
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>Makes a managed class known to the IL2CPP domain, so the game can create it by type.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            if (!typeof(Il2CppObjectBase).IsAssignableFrom(typeof(T)))
                throw new ArgumentException($"{typeof(T).Name} does not derive from an IL2CPP type");
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An IL2CPP array; here a view over a managed array, sharing its storage.</summary>
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items ?? throw new ArgumentNullException(nameof(items)); }

        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public static implicit operator Il2CppArrayBase<T>(T[] items) => items == null ? null : new Il2CppArrayBase<T>(items);
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }
}
