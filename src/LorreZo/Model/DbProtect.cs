/*
 * Wraps a handle held by the runtime: the runtime implements the constructor and Destroy, and the
 * handle is released at most once, by Dispose or by the finalizer.
 */
using System;
using System.Runtime.CompilerServices;

namespace LorreZo.Model
{
    public class DbProtect : IDisposable
    {
        IntPtr protect = IntPtr.Zero;

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern DbProtect(bool enableMsgPump, int limitMillSeconds);

        [MethodImpl(MethodImplOptions.InternalCall)]
        static extern void Destroy(IntPtr protect);

        ~DbProtect()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // The handle is already released, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        public virtual void Dispose(bool disposing)
        {
            // Zeroing after Destroy makes a second Dispose call, or a later finalizer run, do
            // nothing.
            if (protect != IntPtr.Zero)
            {
                Destroy(protect);
                protect = IntPtr.Zero;
            }
        }
    }
}
