/*
 * Opaque native C++ value type fixed at 16 bytes; its long field covers only the first half.
 */
namespace Talnotro.AudioVideo
{

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct SoundDevicePrivate
    {
        private long data;
    }
}
