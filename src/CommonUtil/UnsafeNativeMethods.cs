/*
 * Holds IDispatch DISPID and DISPATCH flag constants and converts managed object arrays to and
 * from contiguous blocks of native VARIANTs in CoTaskMem memory. The size of one VARIANT is
 * measured once, when the nested helper type is initialized. ArrayToVARIANTVector fills the slots
 * in order. If it fails, it releases only the slots it has already filled. FreeVARIANTVector
 * clears every slot, frees the block, then reports the first failing HRESULT.
 */
using System;
using System.Runtime.InteropServices;

namespace CommonUtil {
    // OLEAUT32 functions
    // IDispatch::Invoke flags
    internal class UnsafeNativeMethods {
        public const int DISPID_VALUE = 0; // default property put/get
        public const int DISPID_UNKNOWN = -1; // DISPID_UNKNOWN
        public const int DISPID_PROPERTYPUT = -3; // DISPID_PROPERTYPUT
        public const int DISPATCH_METHOD = 1;
        public const int DISPATCH_PROPERTYGET = 2;
        public const int DISPATCH_PROPERTYPUT = 4;
        public const int DISPATCH_PROPERTYPUTREF = 8;

        [DllImport("oleaut32", EntryPoint = "VariantClear")]
        static extern int VariantClear(IntPtr pObject);
        #region VARIANTHelper
        internal static class VARIANTHelper {
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            struct FindSizeOfVariant {
                [MarshalAs(UnmanagedType.Struct)]
#pragma warning disable CS0649
                public object var;
#pragma warning restore CS0649
                public byte b;
            }

            static readonly int VariantSize;
            static VARIANTHelper()
            {
                // With Pack = 1 the byte follows the marshaled VARIANT directly, so its offset
                // equals the native VARIANT size.
                VariantSize = (int)Marshal.OffsetOf(typeof(FindSizeOfVariant), "b");
            }

            public unsafe static IntPtr ArrayToVARIANTVector(object[] args) {
                IntPtr mem = IntPtr.Zero;
                int count = 0;
                try {
                    int len = args.Length;
                    // checked turns a size overflow into an OverflowException, thrown while mem is
                    // still zero, so nothing is freed.
                    mem = Marshal.AllocCoTaskMem(checked(len * VariantSize));
                    byte* pbCur = (byte*)(void*)mem;
                    count = 0;
                    for (; count < len; count++) {
                        Marshal.GetNativeVariantForObject(
                           args[count],
                           (IntPtr)(pbCur + VariantSize * count));
                    }
                }
                catch {
                    if (mem != IntPtr.Zero) {
                        // count holds the number of slots fully converted, so the slot that failed
                        // is not cleared.
                        FreeVARIANTVector(mem, count);
                    }
                    throw;
                }
                return mem;
            }

            public static IntPtr AllocVariant() {
                // The block is uninitialized, and the caller owns it and must free it.
                return Marshal.AllocCoTaskMem(VariantSize);
            }

            public unsafe static void FreeVARIANTVector(IntPtr mem, int len) {
                int errorCode = 0;
                byte* pbCur = (byte*)(void*)mem;
                for (int count = 0; count < len; count++) {
                    int hr = VariantClear(
                       (IntPtr)(pbCur + VariantSize * count));

                    // Only the first failure is kept, and clearing continues so the later variants
                    // are still released.
                    if ((errorCode >= 0) && (hr < 0)) {
                        errorCode = hr;
                    }
                }
                // The block is freed before any throw, so an error in one slot does not leak the
                // memory.
                Marshal.FreeCoTaskMem(mem);
                if (errorCode < 0) {
                    throw new Exception(errorCode.ToString());
                }
            }
        }
        #endregion
    }
}
