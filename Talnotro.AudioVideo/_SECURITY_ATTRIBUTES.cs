/*
 * Opaque 24-byte native value type; only its first eight bytes map to a managed field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct _SECURITY_ATTRIBUTES
{
    private long data;
}
