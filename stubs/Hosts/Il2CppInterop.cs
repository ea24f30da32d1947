// Stand-in for the interop runtime (Il2CppInterop): the base of every game object, with a native
// pointer of its own and a checked cast.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long lastPointer;

        /// <summary>
        /// Unique per object, as a native pointer would be.
        /// </summary>
        public IntPtr Pointer { get; } = (IntPtr)Interlocked.Increment(ref lastPointer);

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}
