/*
 * Opaque 20-byte native value type; its one int field covers only the first four bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct _s__RTTIClassHierarchyDescriptor
{
    private int data;
}
