// Stand-in for the Il2CppSystem proxies of the IL2CPP interop layer: the runtime type, delegates
// and the generic collections the game hands out. Here they hold plain managed objects.
using System;
using System.Collections.Generic;

namespace Il2CppSystem
{
    /// <summary>A runtime type as the IL2CPP domain names it.</summary>
    public class Type : Object
    {
        public Type(System.Type managed) { Managed = managed; }
        /// <summary>
        /// Holds a managed System.Type in this stub; the interop layer's Il2CppSystem.Type wraps a
        /// native type handle and has no Managed property.
        /// </summary>
        public System.Type Managed { get; }
        public string Name => Managed.Name;
    }

    /// <summary>A delegate living in the IL2CPP domain; it carries the managed invocation list.</summary>
    public abstract class Delegate : Object
    {
        protected Delegate(System.Delegate managed) { Managed = managed; }
        public System.Delegate Managed { get; }

        protected static T Combine<T>(T a, T b, bool remove) where T : Delegate
        {
            var list = remove
                ? System.Delegate.Remove(a?.Managed, b?.Managed)
                : System.Delegate.Combine(a?.Managed, b?.Managed);
            return list == null ? null : (T)Activator.CreateInstance(typeof(T), list);
        }
    }

    public class Action : Delegate
    {
        public Action(System.Delegate managed) : base(managed) { }
        public void Invoke() => ((System.Action)Managed)();
        public static Action operator +(Action a, Action b) => Combine(a, b, false);
        public static Action operator -(Action a, Action b) => Combine(a, b, true);
    }

    public class Action<T> : Delegate
    {
        public Action(System.Delegate managed) : base(managed) { }
        public void Invoke(T arg) => ((System.Action<T>)Managed)(arg);
    }
}

namespace Il2CppSystem.Collections
{
    /// <summary>The non-generic list view; every generic collection below can be cast to it.</summary>
    public abstract class IList : Object
    {
        public abstract int Count { get; }
        public object this[int index] { get => GetAt(index); set => SetAt(index, value); }
        protected abstract object GetAt(int index);
        protected abstract void SetAt(int index, object value);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The generic collection interface, a proxy class in the interop layer.</summary>
    public abstract class ICollection<T> : Il2CppSystem.Collections.IList
    {
        public abstract void Add(T item);
        public abstract bool Remove(T item);
        public abstract bool Contains(T item);
    }

    public class List<T> : ICollection<T>, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        /// <summary>Raised on every change, as the game's list does, so readers can tell it changed.</summary>
        public int _version;

        public List() { }
        public override int Count => _items.Count;
        public T this[int index]
        {
            get => _items[index];
            set { _items[index] = value; _version++; }
        }
        protected override object GetAt(int index) => _items[index];
        protected override void SetAt(int index, object value) => this[index] = (T)value;
        public override void Add(T item) { _items.Add(item); _version++; }
        public void Insert(int index, T item) { _items.Insert(index, item); _version++; }
        public override bool Remove(T item) { var removed = _items.Remove(item); if (removed) _version++; return removed; }
        public void RemoveAt(int index) { _items.RemoveAt(index); _version++; }
        public override bool Contains(T item) => _items.Contains(item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct KeyValuePair<TKey, TValue>
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class Dictionary<TKey, TValue> : Object
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public bool Remove(TKey key) => _items.Remove(key);
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public Enumerator GetEnumerator() => new(_items.GetEnumerator());

        public class Enumerator : Object
        {
            private System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator _inner;
            internal Enumerator(System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator inner) { _inner = inner; }
            public bool MoveNext() => _inner.MoveNext();
            public KeyValuePair<TKey, TValue> Current => new(_inner.Current.Key, _inner.Current.Value);
        }
    }
}
