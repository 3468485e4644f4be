// Stand-in for the pointer shape that the native DXGI screen duplication of Talnotro.AudioVideo reports.
using System;

namespace Talnotro.AudioVideo
{
    public class PointerShape
    {
        public PointerShapeType Type { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public IntPtr Buffer { get; set; }

        public int Length { get; set; }
    }
}
