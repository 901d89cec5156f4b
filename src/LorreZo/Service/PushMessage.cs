using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LorreZo.Service
{
    public static class PushMessage
    {
        /// <summary>
        /// Registers a callback that receives each pushed message as a string-keyed dictionary. The
        /// int it returns and the int Unadvise takes are both handled natively.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern int Advise(int type, Action<Dictionary<string, object>> cb);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern void Unadvise(int index);

        /// <summary>
        /// Push message types that callers name here; the pick zone activity map's type is
        /// numbered after the known ones (10 to 40).
        /// </summary>
        public static class KeyType
        {
            public const int PickActivity = 41;
        }
    }
}
