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

/// <summary>
/// Opaque 192-byte block; private to the native SDK.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 192), NativeCppClass, UnsafeValueType]
internal struct CEvredorCamera
{
    private long data;
}

/// <summary>
/// Opaque 48-byte block of the image fields; the converter reads its source through it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 48), NativeCppClass, UnsafeValueType]
internal struct CEvredorFrameBase
{
    private long data;
}

/// <summary>
/// Size = 56 must match the 56-byte allocation in CEvredorFrameDotNet.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 56), NativeCppClass, UnsafeValueType]
internal struct CEvredorFrame
{
    private long data;
}

/// <summary>
/// Opaque 296-byte block; the file name and frame rate lead it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 296), NativeCppClass, UnsafeValueType]
internal struct CEvredorAVIFile
{
    private long data;
}
