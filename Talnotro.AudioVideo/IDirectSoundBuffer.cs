/*
 * Opaque 8-byte native value type whose single long field fills its whole size.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IDirectSoundBuffer
{
    private long data;
}
