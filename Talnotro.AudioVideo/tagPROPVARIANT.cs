/*
 * Opaque 24-byte native value type with two nested 24-byte explicit-layout types, each wrapping a
 * 24-byte sequential struct that in turn holds a 16-byte explicit struct. Nested types are not
 * instance fields, so the outer layout is only this long field padded to 24 bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct tagPROPVARIANT
{
    private long data;
    /// <summary>
    /// Built the same way as PayloadUnion below; its lone field sits at offset 0 and the remaining
    /// sixteen bytes are padding.
    /// </summary>
    [NativeCppClass]
    [UnsafeValueType]
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct ValueUnion
    {
        [FieldOffset(0)]
        private long data;
        [NativeCppClass]
        [StructLayout(LayoutKind.Sequential, Size = 24)]
        internal struct ValueStruct
        {
            private long data;
            [NativeCppClass]
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            internal struct ValueSlot
            {
                [FieldOffset(0)]
                private long data;
            }
        }
    }
    [NativeCppClass]
    [UnsafeValueType]
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct PayloadUnion
    {
        [FieldOffset(0)]
        private long data;
        [NativeCppClass]
        [StructLayout(LayoutKind.Sequential, Size = 24)]
        internal struct PayloadStruct
        {
            private long data;
            [NativeCppClass]
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            internal struct PayloadSlot
            {
                [FieldOffset(0)]
                private long data;
            }
        }
    }
}
