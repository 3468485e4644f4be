/*
 * Opaque 40-byte native value type marked UnsafeValueType; only its first eight bytes have a
 * field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 40)]
[UnsafeValueType]
internal struct _DSBUFFERDESC
{
    private long data;
}
