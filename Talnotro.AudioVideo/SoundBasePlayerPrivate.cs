/*
 * Opaque native C++ value type fixed at 64 bytes; only its first eight map to a managed field.
 */
namespace Talnotro.AudioVideo
{

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    internal struct SoundBasePlayerPrivate
    {
        private long data;
    }
}
