/*
 * Pins a newly allocated byte array with a GCHandle so it can be used both as an array and as a
 * fixed native pointer until Dispose releases the pin.
 */
using System;
using System.Runtime.InteropServices;

namespace Welnolin.Runtime {
    internal sealed class RuntimeMemory : IDisposable {
        public readonly byte[] Buffer;
        public readonly unsafe byte* Pointer;
        public IntPtr ManagedPointer => m_handle.AddrOfPinnedObject();
        private GCHandle m_handle;
        private unsafe RuntimeMemory(byte[] buffer) {
            Buffer = buffer;
            m_handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            Pointer = (byte*) (m_handle.AddrOfPinnedObject().ToPointer());
        }
        ~RuntimeMemory() {
            Dispose();
        }
        public static RuntimeMemory Alloc(int size) => new RuntimeMemory(new byte[size]);
        public void Dispose() {
            // The IsAllocated check keeps repeated Dispose calls from freeing the handle twice;
            // Pointer is no longer valid once the handle is freed.
            if (m_handle.IsAllocated)
                m_handle.Free();
            GC.SuppressFinalize(this);
        }
    }
}
