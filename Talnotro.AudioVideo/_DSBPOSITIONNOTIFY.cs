/*
 * Opaque 16-byte native value type; its long field covers only the first half.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _DSBPOSITIONNOTIFY
{
    private long data;
}
