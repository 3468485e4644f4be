/*
 * Opaque 64-byte native value type; only its first eight bytes map to a managed field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct _TP_CALLBACK_ENVIRON_V1
{
    private long data;
}
