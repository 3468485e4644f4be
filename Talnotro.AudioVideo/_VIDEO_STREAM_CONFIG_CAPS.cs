/*
 * Opaque 128-byte native value type marked UnsafeValueType; only its first eight bytes have a
 * field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 128)]
internal struct _VIDEO_STREAM_CONFIG_CAPS
{
    private long data;
}
