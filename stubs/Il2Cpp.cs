/*
 * Stand-in for the Il2Cpp interop layer: every game object gets a Pointer of its own, as a native
 * object's address would be, and TryCast; Il2CppSystem's List wraps the managed one.
 */
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next;

        public IntPtr Pointer { get; private set; }

        public Il2CppObjectBase()
        {
            NewPointer();
        }

        // A copy made with MemberwiseClone is a new native object and needs its own address.
        protected void NewPointer()
        {
            Pointer = new IntPtr(++_next);
        }

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int i] => _items[i];

        public void Add(T item)
        {
            _items.Add(item);
        }

        public void Clear()
        {
            _items.Clear();
        }
    }
}
