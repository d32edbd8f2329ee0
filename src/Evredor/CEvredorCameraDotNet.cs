/*
 * Drives one GigE Vision camera through a native camera object held in a 192-byte block that this
 * wrapper builds in place and owns. The static ListDevices fills a list of device objects, and
 * Open takes one of them. OpenStream opens the native stream, and frames are then handled in one
 * of two ways: by calling AllocateFrameBuffer, QueueFrameBuffer and WaitforFrame directly, or
 * through StartStreamCallback, whose background thread waits for frames and hands each one to a
 * delegate. The AVI helpers only forward to CEvredorAVIFileDotNet. Dispose stops the thread,
 * closes the camera, then destructs and frees the block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
namespace Evredor;
public class CEvredorCameraDotNet : IDisposable
{
    public delegate void CallbackFrameReceived(CEvredorCameraDotNet camera, CEvredorFrameDotNet frame);
    /// <summary>
    /// This is null if the native allocation failed or after Dispose, and every native call below
    /// receives it as it is.
    /// </summary>
    private unsafe CEvredorCamera* evredorCamera;
    /// <summary>
    /// This also marks that a streaming thread was started, because StopStreamCallback does nothing
    /// while it is null.
    /// </summary>
    private CallbackFrameReceived frameReceivedCallback;
    private Thread threadStream;
    /// <summary>
    /// Set to 1 to keep the streaming thread looping and to 0 to make it leave. It is volatile so
    /// the worker reads the latest value on each pass.
    /// </summary>
    private volatile int streamThreadOn;
    public unsafe CEvredorCameraDotNet()
    {
        var memory = (CEvredorCamera*)NativeMethods.Alloc(192ul);
        CEvredorCamera* camera;
        try
        {
            camera = memory != null ? NativeMethods.ConstructCamera(memory) : null;
        }
        catch
        {
            NativeMethods.Free(memory, 192ul);
            throw;
        }
        evredorCamera = camera;
        global::System.GC.KeepAlive(this);
    }
    private unsafe void ReleaseNative()
    {
        // The thread must stop first, because it calls WaitCameraFrame on the pointer that is
        // freed below.
        StopStreamCallback();
        var camera = evredorCamera;
        if (camera is not null)
        {
            // The camera is closed before its object is destructed and freed.
            NativeMethods.CloseCamera(camera);
            camera = evredorCamera;
            if (camera is not null)
            {
                NativeMethods.DestructCamera(camera);
                NativeMethods.Free(camera, 192ul);
                evredorCamera = null;
            }
        }
        global::System.GC.KeepAlive(this);
    }
    public static unsafe string GetSDKVersion()
    {
        return new(NativeMethods.GetSdkVersionString());
    }
    /// <summary>
    /// Adds one device information object per device; each owns a copy of its native block.
    /// </summary>
    public static unsafe EvredorErrorsDotNet ListDevices(List<CGigEVisionDeviceInfoDotNet> deviceInfoList)
    {
        uint count = 0;
        // The first call passes a null buffer and zero capacity and only asks for the device
        // count. For example, a count of 3 leads to a 3 × 1720 = 5160-byte buffer for the second
        // call.
        var result = NativeMethods.ListDevices(null, 0u, &count);
        var list = (GigEVisionDeviceInfo*)NativeMethods.Alloc(1720ul * count);
        // The second call runs only if the first succeeded, and it may update count. The loop
        // reads that many entries and stops on any error, leaving the list unchanged.
        if (result == 0)
            result = NativeMethods.ListDevices(list, count, &count);
        for (uint i = 0; result == 0 && i < count; i++)
            deviceInfoList.Add(new CGigEVisionDeviceInfoDotNet(list + i));
        NativeMethods.Free(list);
        return (EvredorErrorsDotNet)result;
    }
    public unsafe EvredorErrorsDotNet Open(CGigEVisionDeviceInfoDotNet deviceInfo)
    {
        // This passes the device's own native block. A device made with the public parameterless
        // constructor has a null block here.
        var result = NativeMethods.OpenCamera(evredorCamera, deviceInfo.GetDeviceInfoNative());
        global::System.GC.KeepAlive(this);
        return (EvredorErrorsDotNet)result;
    }
    public unsafe void Close()
    {
        NativeMethods.CloseCamera(evredorCamera);
        global::System.GC.KeepAlive(this);
    }
    public void StartStreamCallback(CallbackFrameReceived callback)
    {
        // The flag and the delegate are set before Start, because the thread checks streamThreadOn
        // on entry and exits at once if it is 0.
        frameReceivedCallback = callback;
        streamThreadOn = 1;
        threadStream = new Thread(StreamingThreadProc);
        threadStream.Start();
    }
    public void StopStreamCallback()
    {
        if (frameReceivedCallback != null)
        {
            streamThreadOn = 0;
            // Waits at most 2000 ms for the thread to see the cleared flag. The thread checks the
            // flag after each wait of up to 100 ms and after any callback.
            threadStream.Join(2000);
            frameReceivedCallback = null;
            threadStream = null;
        }
    }
    public unsafe EvredorErrorsDotNet OpenStream()
    {
        var result = NativeMethods.OpenCameraStream(evredorCamera);
        global::System.GC.KeepAlive(this);
        return (EvredorErrorsDotNet)result;
    }
    public unsafe void CloseStream()
    {
        NativeMethods.CloseCameraStream(evredorCamera);
        global::System.GC.KeepAlive(this);
    }
    public unsafe EvredorErrorsDotNet AllocateFrameBuffer(CEvredorFrameDotNet frame, CEvredorFrameDotNet.EFRAME_BUFFER_TYPE bufferType)
    {
        var result = NativeMethods.AllocateCameraFrameBuffer(evredorCamera, (CEvredorFrame*)frame.NativeFrame, (int)bufferType);
        global::System.GC.KeepAlive(this);
        return (EvredorErrorsDotNet)result;
    }
    public unsafe EvredorErrorsDotNet QueueFrameBuffer(CEvredorFrameDotNet frame)
    {
        var result = NativeMethods.QueueCameraFrameBuffer(evredorCamera, (CEvredorFrame*)frame.NativeFrame);
        global::System.GC.KeepAlive(this);
        return (EvredorErrorsDotNet)result;
    }
    public unsafe EvredorErrorsDotNet ReleaseFrameBuffer(CEvredorFrameDotNet frame)
    {
        var result = NativeMethods.ReleaseCameraFrameBuffer(evredorCamera, (CEvredorFrame*)frame.NativeFrame);
        global::System.GC.KeepAlive(this);
        return (EvredorErrorsDotNet)result;
    }
    public unsafe EvredorErrorsDotNet WaitforFrame(CEvredorFrameDotNet frame, int timeout)
    {
        // timeout is passed straight to the native wait; the streaming thread uses 100.
        var result = NativeMethods.WaitCameraFrame(evredorCamera, (CEvredorFrame*)frame.NativeFrame, timeout);
        global::System.GC.KeepAlive(this);
        return (EvredorErrorsDotNet)result;
    }
    /// <summary>
    /// The camera takes no part in the AVI calls; these helpers only forward to the file object.
    /// </summary>
    public EvredorErrorsDotNet AVIOpen(CEvredorAVIFileDotNet aviFile)
    {
        var result = aviFile.Open();
        global::System.GC.KeepAlive(this);
        return result;
    }
    public EvredorErrorsDotNet AVIAppend(CEvredorAVIFileDotNet aviFile, CEvredorFrameDotNet frame)
    {
        var result = aviFile.Append(frame);
        global::System.GC.KeepAlive(this);
        return result;
    }
    public EvredorErrorsDotNet AVIClose(CEvredorAVIFileDotNet aviFile)
    {
        var result = aviFile.Close();
        global::System.GC.KeepAlive(this);
        return result;
    }
    public unsafe ulong DroppedFrameCount
    {
        get
        {
            var result = NativeMethods.GetDroppedFrameCount(evredorCamera);
            global::System.GC.KeepAlive(this);
            return result;
        }
    }
    /// <summary>
    /// It waits in 100 ms slices so a stop request is seen within about one wait.
    /// </summary>
    public void StreamingThreadProc(object obj)
    {
        // One frame object is reused for every wait, so the callback receives the same instance
        // each time. The using statement disposes it when the thread leaves.
        using var frameTemp = new CEvredorFrameDotNet();
        if (streamThreadOn != 0)
        {
            do
            {
                // Only EVT_SUCCESS reaches the callback. Timeouts and other results are dropped,
                // and the loop waits again.
                if (WaitforFrame(frameTemp, 100) == EvredorErrorsDotNet.EVT_SUCCESS)
                    frameReceivedCallback(this, frameTemp);
            } while (streamThreadOn != 0);
        }
    }
    public unsafe string GetGenICamXml()
    {
        // Reads the native XML as an ANSI C string, and a null native pointer gives null.
        var result = Marshal.PtrToStringAnsi((IntPtr)NativeMethods.GetCameraGenICamXml(evredorCamera));
        global::System.GC.KeepAlive(this);
        return result;
    }
    public unsafe EvredorErrorsDotNet GetParamAttribute(string name, EvtParamAttributeDotNet attribute)
    {
        // The attribute's own 4-byte block is passed in, and ParamDataType reads its first int
        // afterwards.
        var result = NativeMethods.GetCameraParamAttribute(evredorCamera, name, (EvtParamAttribute*)attribute.DataPtr);
        global::System.GC.KeepAlive(this);
        return (EvredorErrorsDotNet)result;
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
