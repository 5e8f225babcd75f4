// Stand-in for Il2CppInterop / Il2CppSystem (Il2Cpp flavour only): the list and array wrappers the
// mod's Il2Cpp build and the game's Il2Cpp side use, with the conversions the code relies on.
#if IL2CPP
namespace Il2CppSystem.Collections.Generic
{
    // Like Il2CppInterop's list: Count, indexer, Add/Remove/Contains and foreach, but not a
    // System.Collections collection.
    public class List<T>
    {
        readonly System.Collections.Generic.List<T> items = new System.Collections.Generic.List<T>();
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public bool Contains(T item) => items.Contains(item);
        public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using System.Collections;
    using System.Collections.Generic;

    // Fixed-length array: Length, indexer and enumeration as T; a managed T[] converts implicitly.
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] items;
        protected Il2CppArrayBase(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator Il2CppArrayBase<T>(T[] array) => array == null ? null : new Il2CppReferenceArray<T>(array);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] array) : base((T[])array.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] array) => array == null ? null : new Il2CppReferenceArray<T>(array);
    }
}
#endif
