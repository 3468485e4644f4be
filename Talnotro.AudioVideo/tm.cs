/*
 * Opaque 36-byte native value type marked UnsafeValueType; its int field covers only four bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct tm
{
    private int data;
}
