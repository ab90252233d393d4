// Stand-in for Il2CppInterop: the base of the game's wrapped objects with TryCast, and the game's arrays.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>The object as T when it is one, else null.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An array of references owned by the game.</summary>
    public sealed class Il2CppReferenceArray<T> : IEnumerable<T> where T : Il2CppObjectBase
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(T[] items) => _items = items;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
