/*
 * Walks the SDK in the order it requires, printing every result code and checking none of them. It
 * lists the devices, opens one and reads parameter metadata and the GenICam XML. The AVI name is
 * written into the file object's native memory before AVIOpen. The stream is opened and buffers
 * are queued before any WaitforFrame. Each grabbed frame is converted, appended and its buffer
 * requeued, so the four buffers keep cycling. A callback then handles frames the same way for half
 * a second. Teardown releases the buffers before CloseStream and Close.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Evredor;
using static Evredor.CEvredorFrameDotNet;

// Runs the library's jobs on the colour camera and records ten frames into the AVI file named by args[0].
Console.WriteLine($"SDK version: {CEvredorCameraDotNet.GetSDKVersion()}");
var devices = new List<CGigEVisionDeviceInfoDotNet>();
Console.WriteLine($"ListDevices: {CEvredorCameraDotNet.ListDevices(devices)}");
foreach (var d in devices)
    Console.WriteLine($"  {d.SerialNumber} {d.ModelName} {d.CurrentIp} persistent IP supported/activated: {d.IsPersistentIpSupported}/{d.IsPersistentIpActivated}, DHCP: {d.IsDHCPActivated}");
using var camera = new CEvredorCameraDotNet();
// Throws ArgumentOutOfRangeException if ListDevices reported fewer than two devices.
Console.WriteLine($"Open the colour camera: {camera.Open(devices[1])}");
// One attribute object serves both queries; each GetParamAttribute call overwrites its
// ParamDataType.
using var attribute = new EvtParamAttributeDotNet();
foreach (var name in new[] { "Width", "PixelFormat" })
    Console.WriteLine($"GetParamAttribute {name}: {camera.GetParamAttribute(name, attribute)}, {attribute.ParamDataType}");
Console.WriteLine($"GenICam XML length: {camera.GetGenICamXml().Length}");

using var aviFile = new CEvredorAVIFileDotNet();
// The explicit "\0" ends the name as a C string, because the native side reads the raw buffer.
var fileName = Encoding.UTF8.GetBytes(args[0] + "\0");
Marshal.Copy(fileName, 0, aviFile.DataPtr, fileName.Length); // char[256] at offset 0
Console.WriteLine($"AVIOpen {args[0]}: {camera.AVIOpen(aviFile)}");
Console.WriteLine($"OpenStream: {camera.OpenStream()}");
// With four buffers queued, the camera has somewhere to write while earlier frames are being
// converted and appended.
var buffers = new CEvredorFrameDotNet[4];
for (int i = 0; i < buffers.Length; i++)
{
    buffers[i] = new CEvredorFrameDotNet();
    Console.WriteLine($"AllocateFrameBuffer: {camera.AllocateFrameBuffer(buffers[i], EFRAME_BUFFER_TYPE.EEVT_FRAME_BUFFER_ZERO_COPY)}; QueueFrameBuffer: {camera.QueueFrameBuffer(buffers[i])}");
}
using var frame = new CEvredorFrameDotNet();
using var bgr = new CEvredorFrameDotNet();
for (int n = 0; n < 10; n++)
{
    var waited = camera.WaitforFrame(frame, 1000);
    var converted = bgr.Convert(frame, EPIX_CONVERT_COLOR.EEVT_COLOR_CONVERT_BILINEAR_BGR, EPIX_CONVERT_BIT_DEPTH.EEVT_CONVERT_8BIT, EPIX_CONVERT_ALIGNMENT.EEVT_ALIGN_NONE, IntPtr.Zero);
    // Offset 32 of the native frame is the frame id, the same field Sim.Id reads in the tests.
    // Requeueing after the append returns the buffer; without it, the four buffers would run out
    // after four frames.
    Console.WriteLine($"WaitforFrame: {waited} (id {Marshal.ReadInt64(frame.NativeFrame, 32)}); Convert: {converted}; AVIAppend: {camera.AVIAppend(aviFile, bgr)}; QueueFrameBuffer: {camera.QueueFrameBuffer(frame)}");
}
Console.WriteLine($"AVIClose: {camera.AVIClose(aviFile)}");

int received = 0;
camera.StartStreamCallback((c, f) =>
{
    // Runs on the SDK's callback thread; received is read only after StopStreamCallback has
    // returned.
    received++;
    c.QueueFrameBuffer(f);
});
Thread.Sleep(500);
camera.StopStreamCallback();
Console.WriteLine($"Callback frames: {received}; dropped frames: {camera.DroppedFrameCount}");
// Buffers are released while the stream is still open, before CloseStream.
foreach (var buffer in buffers)
{
    Console.WriteLine($"ReleaseFrameBuffer: {camera.ReleaseFrameBuffer(buffer)}");
    buffer.Dispose();
}
camera.CloseStream();
camera.Close();
Console.WriteLine("Stream and camera closed");
