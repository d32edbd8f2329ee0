using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Size = 4 must match the 4-byte allocation in EvtParamAttributeDotNet.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4), NativeCppClass]
internal struct EvtParamAttribute
{
    private int paramDataType;
}

/// <summary>
/// Treated as an opaque 1720-byte block; only the total size matters for layout.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1720), NativeCppClass, UnsafeValueType]
public struct GigEVisionDeviceInfo
{
    private long data;
}
