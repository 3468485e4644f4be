/*
 * Opaque 60-byte native value type marked UnsafeValueType; its int field covers only four bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 60)]
internal struct tagTEXTMETRICW
{
    private int data;
}
