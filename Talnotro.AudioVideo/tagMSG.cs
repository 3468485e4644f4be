/*
 * Opaque 48-byte native value type; only its first eight bytes map to a managed field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct tagMSG
{
    private long data;
}
