/*
 * Opaque 40-byte native value type; only its first eight bytes map to a managed field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct _DSCBUFFERDESC
{
    private long data;
}
