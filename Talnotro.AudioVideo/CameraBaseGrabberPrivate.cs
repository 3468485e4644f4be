/*
 * Opaque native C++ value type fixed at 80 bytes; managed code sees only a leading long field.
 */
namespace Talnotro.AudioVideo
{

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 80)]
    internal struct CameraBaseGrabberPrivate
    {
        private long data;
    }
}
