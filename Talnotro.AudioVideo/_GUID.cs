/*
 * Opaque 16-byte native value type marked UnsafeValueType; its int field covers only four bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
    private int data;
}
