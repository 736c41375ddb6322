// Stand-in for Il2CppInterop's managed wrappers (Il2CppObjectBase, Il2CppStructArray) and the Il2CppSystem
// base types: every wrapped object gets a unique, never-zero Pointer; casts are plain managed casts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;

        public IntPtr Pointer { get; }

        public Il2CppObjectBase() : this(IntPtr.Zero) { }

        public Il2CppObjectBase(IntPtr pointer)
        {
            // A zero pointer gets a fresh fake address here, so a wrapper can be built with no
            // native object behind it; Il2CppInterop's real base class throws when given a zero
            // pointer.
            Pointer = pointer != IntPtr.Zero ? pointer : NewPointer();
        }

        /// <summary>A fresh fake native address, unique in this process.</summary>
        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _nextPointer, 16));

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"Can't cast {GetType().Name} to {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> : IEnumerable<T> where T : unmanaged
    {
        private readonly T[] _items;

        public Il2CppStructArray(long size)
        {
            _items = new T[size];
        }

        public Il2CppStructArray(T[] items)
        {
            _items = (T[])items.Clone();
        }

        public int Length => _items.Length;

        public T this[int index] { get => _items[index]; set => _items[index] = value; }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }

        public Object(IntPtr pointer) : base(pointer) { }

        public Type GetIl2CppType() => new Type(GetType());
    }

    /// <summary>The runtime type as the game's side would report it.</summary>
    public class Type : Object
    {
        private readonly System.Type _type;

        public Type(System.Type type)
        {
            _type = type;
        }

        public string Name => _type.Name;
        public string Namespace => _type.Namespace;
        public string FullName => _type.FullName;

        public override string ToString() => FullName;
    }
}
