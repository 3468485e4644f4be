/*
 * Opaque 24-byte native value type with two nested families, DataUnion and ExtraUnion, built
 * alike: a 24-byte explicit struct holding a 24-byte sequential struct, then a 16-byte explicit
 * struct with a 16-byte sequential tail. None of the nested types is a field, so only the outer
 * long, padded to 24 bytes, makes up this struct's layout.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct tagVARIANT
{
    private long data;
    [NativeCppClass]
    [UnsafeValueType]
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct DataUnion
    {
        [FieldOffset(0)]
        private long data;
        [NativeCppClass]
        [StructLayout(LayoutKind.Sequential, Size = 24)]
        internal struct DataStruct
        {
            private long data;
            [NativeCppClass]
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            internal struct DataBlock
            {
                [FieldOffset(0)]
                private long data;
                /// <summary>
                /// DataBlockTail is sixteen bytes like its enclosing DataBlock, yet its long fills
                /// only the first half.
                /// </summary>
                [NativeCppClass]
                [StructLayout(LayoutKind.Sequential, Size = 16)]
                internal struct DataBlockTail
                {
                    private long data;
                }
            }
        }
    }
    [NativeCppClass]
    [UnsafeValueType]
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct ExtraUnion
    {
        [FieldOffset(0)]
        private long data;
        [NativeCppClass]
        [StructLayout(LayoutKind.Sequential, Size = 24)]
        internal struct ExtraStruct
        {
            private long data;
            [NativeCppClass]
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            internal struct ExtraBlock
            {
                [FieldOffset(0)]
                private long data;
                /// <summary>
                /// Mirrors DataBlockTail above: sixteen bytes, with a long covering only the first
                /// eight.
                /// </summary>
                [NativeCppClass]
                [StructLayout(LayoutKind.Sequential, Size = 16)]
                internal struct ExtraBlockTail
                {
                    private long data;
                }
            }
        }
    }
}
