/*
 * Holds what is known about one GigE Vision device. The internal constructor, used by ListDevices,
 * copies a native 1720-byte entry into a block of its own. It reads the version, mode and IP
 * configuration words and ten text fields out of that block at fixed offsets. It keeps the block
 * so that Open can pass it back. The public constructor leaves every field at its default and the
 * block null. Dispose frees the block, while the read-only properties keep returning the values
 * already copied.
 */
using System;
namespace Evredor;
public class CGigEVisionDeviceInfoDotNet : IDisposable
{
    private ushort specVersionMajor;
    private ushort specVersionMinor;
    private uint deviceMode;
    private string macAddress;
    private uint ipConfigOptions;
    private uint ipConfigCurrent;
    private string currentIp;
    private string currentSubnetMask;
    private string defaultGateway;
    private string manufacturerName;
    private string modelName;
    private string deviceVersion;
    private string manufacturerSpecifiedInfo;
    private string serialNumber;
    private string userDefinedName;
    private unsafe GigEVisionDeviceInfo* deviceInfoNative;
    public CGigEVisionDeviceInfoDotNet()
    {
    }
    /// <summary>
    /// Copies a listed device's 1720-byte block into a block of its own and reads the fields from it.
    /// </summary>
    internal unsafe CGigEVisionDeviceInfoDotNet(GigEVisionDeviceInfo* source)
    {
        deviceInfoNative = (GigEVisionDeviceInfo*)NativeMethods.Alloc(1720ul);
        *deviceInfoNative = *source;
        var p = (byte*)deviceInfoNative;
        // The fixed header holds ushorts at offsets 0 and 2 and uints at 4, 8 and 12, and the
        // strings begin right after it at 16.
        specVersionMajor = *(ushort*)p;
        specVersionMinor = *(ushort*)(p + 2);
        deviceMode = *(uint*)(p + 4);
        ipConfigOptions = *(uint*)(p + 8);
        ipConfigCurrent = *(uint*)(p + 12);
        // Ten null-terminated char[128] strings follow from offset 16.
        string Text(int i) => new((sbyte*)p + 16 + 128 * i);
        // Text(i) starts at 16 + 128·i, so Text(5) reads from offset 656 and Text(9) from 1168.
        // Each string ends at its first zero byte.
        macAddress = Text(0);
        currentIp = Text(1);
        currentSubnetMask = Text(2);
        defaultGateway = Text(3);
        manufacturerName = Text(4);
        modelName = Text(5);
        deviceVersion = Text(6);
        manufacturerSpecifiedInfo = Text(7);
        serialNumber = Text(8);
        userDefinedName = Text(9);
    }
    private unsafe void ReleaseNative()
    {
        // Frees the native block; it is null unless the device came from ListDevices.
        NativeMethods.Free(deviceInfoNative);
        deviceInfoNative = null;
        global::System.GC.KeepAlive(this);
    }
    public ushort SpecVersionMajor => specVersionMajor;
    public ushort SpecVersionMinor => specVersionMinor;
    public uint DeviceMode => deviceMode;
    public string MacAddress => macAddress;
    public uint IpConfigOptions => ipConfigOptions;
    public uint IpConfigCurrent => ipConfigCurrent;
    public bool IsPersistentIpSupported
    {
        // This is bit 0 of the options word: a value of 5 gives true, and 4 gives false.
        get => (ipConfigOptions & 1) != 0;
    }
    public bool IsPersistentIpActivated
    {
        get => (ipConfigCurrent & 1) != 0;
    }
    public bool IsDHCPActivated
    {
        get
        {
            // This is bit 1 of the current-config word. A value of 3 (binary 11) sets both this
            // and IsPersistentIpActivated, while 2 sets only this one.
            return ((ipConfigCurrent >> 1) & 1) != 0;
        }
    }
    public string CurrentIp => currentIp;
    public string CurrentSubnetMask => currentSubnetMask;
    public string DefaultGateway => defaultGateway;
    public string ManufacturerName => manufacturerName;
    public string ModelName => modelName;
    public string DeviceVersion => deviceVersion;
    public string ManufacturerSpecifiedInfo => manufacturerSpecifiedInfo;
    public string SerialNumber => serialNumber;
    public string UserDefinedName => userDefinedName;
    /// <summary>
    /// Returns the raw pointer; it is null after Dispose.
    /// </summary>
    public unsafe GigEVisionDeviceInfo* GetDeviceInfoNative()
    {
        return deviceInfoNative;
    }
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
            ReleaseNative();
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        global::System.GC.KeepAlive(this);
    }
}
