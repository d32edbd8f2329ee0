/*
 * Tests device enumeration, the open/close lifetime and parameter metadata, and defines the Sim
 * helpers that every test class uses. Enumeration reports two devices in a fixed order, mono first
 * and colour second, and Sim.Open depends on that order. Sim also reads frame fields straight from
 * native memory at fixed offsets. Width is at 0, height at 4 and pixel format at 8, as the
 * assertions compare them; the image pointer is at 16 and the id at 32.
 */
using System;
using System.Collections.Generic;
using Evredor;
using Xunit;
using static Evredor.EvredorErrorsDotNet;

public class DeviceTests
{
    [Fact]
    public void SdkVersionAndLifetimes()
    {
        Assert.Equal("1.0.0 (stand-in)", CEvredorCameraDotNet.GetSDKVersion());
        // Covers all four disposable wrapper types, including an opened camera. The test passes
        // only if no Dispose call throws.
        foreach (IDisposable native in new IDisposable[] { new CEvredorAVIFileDotNet(), new CEvredorFrameDotNet(), new EvtParamAttributeDotNet(), Sim.Open(0) })
        {
            native.Dispose();
            native.Dispose(); // the second frees nothing
        }
    }

    [Fact]
    public void ListsBothDevicesWithTheirIdentityAndIpFlags()
    {
        var devices = new List<CGigEVisionDeviceInfoDotNet>();
        Assert.Equal(EVT_SUCCESS, CEvredorCameraDotNet.ListDevices(devices));
        Assert.Equal(2, devices.Count);
        var (mono, colour) = (devices[0], devices[1]);
        Assert.Equal(("SIM00001", "EVR-M64", "127.0.10.1"), (mono.SerialNumber, mono.ModelName, mono.CurrentIp));
        Assert.Equal((true, true, false), (mono.IsPersistentIpSupported, mono.IsPersistentIpActivated, mono.IsDHCPActivated));
        Assert.Equal(("SIM00002", "EVR-C64", "127.0.10.2"), (colour.SerialNumber, colour.ModelName, colour.CurrentIp));
        Assert.Equal((false, false, true), (colour.IsPersistentIpSupported, colour.IsPersistentIpActivated, colour.IsDHCPActivated));
        // Device infos own native memory too, and a repeated Dispose must also be harmless.
        mono.Dispose();
        mono.Dispose();
    }

    [Fact]
    public void OpensEachListedDeviceAndRefusesAnEmptyOne()
    {
        var devices = new List<CGigEVisionDeviceInfoDotNet>();
        CEvredorCameraDotNet.ListDevices(devices);
        using var camera = new CEvredorCameraDotNet();
        // One camera instance is reopened for each device after Close.
        foreach (var device in devices)
        {
            Assert.Equal(EVT_SUCCESS, camera.Open(device));
            // The XML names the opened device's serial, so it comes from the currently open
            // device.
            Assert.Contains(device.SerialNumber, camera.GetGenICamXml());
            camera.Close();
            // After Close, the XML getter returns null instead of throwing.
            Assert.Null(camera.GetGenICamXml());
        }
        using var empty = new CGigEVisionDeviceInfoDotNet();
        // A device info that ListDevices never filled is refused with INVAL.
        Assert.Equal(EVT_ERROR_INVAL, camera.Open(empty));
    }

    [Fact]
    public void XmlAndParameterTypesComeFromTheOpenCamera()
    {
        using var attribute = new EvtParamAttributeDotNet();
        using var camera = Sim.Open(1);
        var xml = camera.GetGenICamXml();
        Assert.Contains("<Integer Name=\"Width\"><Value>64</Value>", xml);
        Assert.Contains("<Integer Name=\"Height\"><Value>48</Value>", xml);
        Assert.Equal(EVT_SUCCESS, camera.GetParamAttribute("Width", attribute));
        Assert.Equal(EvtParamDataType.EEVT_PARAM_INT, attribute.ParamDataType);
        Assert.Equal(EVT_SUCCESS, camera.GetParamAttribute("PixelFormat", attribute));
        Assert.Equal(EvtParamDataType.EEVT_PARAM_ENUM, attribute.ParamDataType);
        // A name that is not a feature, here a PixelFormat value, returns INVAL.
        Assert.Equal(EVT_ERROR_INVAL, camera.GetParamAttribute("BayerRG8", attribute));
        camera.Close();
        // On a closed camera the same valid query returns NODEV, which tells it apart from an
        // unknown name.
        Assert.Equal(EVT_ERROR_NODEV, camera.GetParamAttribute("Width", attribute));
    }
}

/// <summary>
/// Each Open lists the devices again; the caller owns the returned camera and must dispose it.
/// </summary>
static class Sim
{
    // Device 0 is the mono camera, 1 the colour one.
    public static CEvredorCameraDotNet Open(int index)
    {
        var devices = new List<CGigEVisionDeviceInfoDotNet>();
        CEvredorCameraDotNet.ListDevices(devices);
        var camera = new CEvredorCameraDotNet();
        Assert.Equal(EVT_SUCCESS, camera.Open(devices[index]));
        return camera;
    }

    /// <summary>
    /// The stream must already be open, because queueing on a closed stream returns NODEV. The
    /// buffer stays queued until ReleaseFrameBuffer.
    /// </summary>
    public static CEvredorFrameDotNet Queued(CEvredorCameraDotNet camera)
    {
        var frame = new CEvredorFrameDotNet();
        camera.AllocateFrameBuffer(frame, CEvredorFrameDotNet.EFRAME_BUFFER_TYPE.EEVT_FRAME_BUFFER_ZERO_COPY);
        camera.QueueFrameBuffer(frame);
        return frame;
    }

    /// <summary>
    /// For example, the last pixel (63, 47) is 63 + 94 + id = id + 157; the byte cast wraps sums of
    /// 256 and above.
    /// </summary>
    public static byte Pattern(int x, int y, ulong id) => (byte)(x + 2 * y + (int)id);

    // The frame's fields at the stand-in's offsets (see README).
    public static unsafe uint U32(CEvredorFrameDotNet frame, int offset) => *(uint*)((byte*)frame.NativeFrame + offset);
    /// <summary>
    /// Dereferences the image pointer stored at offset 16; the pixels are not copied.
    /// </summary>
    public static unsafe byte* Image(CEvredorFrameDotNet frame) => *(byte**)((byte*)frame.NativeFrame + 16);
    public static unsafe ulong Id(CEvredorFrameDotNet frame) => *(ulong*)((byte*)frame.NativeFrame + 32);
}
