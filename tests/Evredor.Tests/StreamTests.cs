/*
 * Tests acquisition through both the wait loop and the callback. Buffers are queued after
 * OpenStream, frames are waited for and each buffer is requeued, and buffers are released before
 * CloseStream. Other tests cover timeouts and dropped frames when nothing is queued, and the error
 * codes for buffers in the wrong state.
 */
using System.Threading;
using Evredor;
using Xunit;
using static Evredor.CEvredorFrameDotNet.EFRAME_BUFFER_TYPE;
using static Evredor.EvredorErrorsDotNet;

public class StreamTests
{
    [Theory]
    [InlineData(0, CEvredorFrameDotNet.EPixelFormat.EGVSP_PIX_MONO8)]
    [InlineData(1, CEvredorFrameDotNet.EPixelFormat.EGVSP_PIX_BAYRG8)]
    public unsafe void FramesFromQueuedBuffersArriveInOrderWithThePattern(int device, CEvredorFrameDotNet.EPixelFormat format)
    {
        using var camera = Sim.Open(device);
        Assert.Equal(EVT_SUCCESS, camera.OpenStream());
        // Three buffers last through six waits only because every frame is requeued, so each
        // buffer cycles twice.
        var buffers = new[] { Sim.Queued(camera), Sim.Queued(camera), Sim.Queued(camera) };
        using var frame = new CEvredorFrameDotNet();
        ulong last = 0;
        for (int n = 0; n < 6; n++)
        {
            Assert.Equal(EVT_SUCCESS, camera.WaitforFrame(frame, 1000));
            var id = Sim.Id(frame);
            // Only an increase is checked, not consecutive ids.
            Assert.True(id > last);
            last = id;
            Assert.Equal((64u, 48u, (uint)format), (Sim.U32(frame, 0), Sim.U32(frame, 4), Sim.U32(frame, 8)));
            Assert.Equal(Sim.Pattern(0, 0, id), Sim.Image(frame)[0]);
            // Index 47 * 64 + 63 = 3071 is the last byte of a 3072-byte unpadded 8-bit image.
            Assert.Equal(Sim.Pattern(63, 47, id), Sim.Image(frame)[47 * 64 + 63]);
            Assert.Equal(EVT_SUCCESS, camera.QueueFrameBuffer(frame));
        }
        foreach (var buffer in buffers)
        {
            Assert.Equal(EVT_SUCCESS, camera.ReleaseFrameBuffer(buffer));
            buffer.Dispose();
        }
        camera.CloseStream();
    }

    [Fact]
    public void WithNothingQueuedTheWaitTimesOutAndFramesAreDropped()
    {
        using var camera = Sim.Open(0);
        using var frame = new CEvredorFrameDotNet();
        Assert.Equal(EVT_SUCCESS, camera.OpenStream());
        // With no buffer queued, a 50 ms wait returns AGAIN, and the frames that had nowhere to go
        // are counted as dropped.
        Assert.Equal(EVT_ERROR_AGAIN, camera.WaitforFrame(frame, 50));
        Assert.True(camera.DroppedFrameCount >= 3);
    }

    [Fact]
    public void TheCallbackReceivesFramesUntilStopped()
    {
        using var camera = Sim.Open(1);
        Assert.Equal(EVT_SUCCESS, camera.OpenStream());
        var buffers = new[] { Sim.Queued(camera), Sim.Queued(camera), Sim.Queued(camera), Sim.Queued(camera) };
        int count = 0;
        // Requeueing in the handler keeps the four buffers cycling; count is read only after
        // StopStreamCallback.
        camera.StartStreamCallback((c, frame) =>
        {
            count++;
            c.QueueFrameBuffer(frame);
        });
        Thread.Sleep(300);
        camera.StopStreamCallback();
        var stopped = count;
        Assert.True(stopped >= 10, $"{stopped} frames");
        // Waits, then checks that no callback ran after StopStreamCallback had returned.
        Thread.Sleep(100);
        Assert.Equal(stopped, count);
        foreach (var buffer in buffers)
            camera.ReleaseFrameBuffer(buffer);
        camera.StartStreamCallback((c, frame) => { }); // Dispose stops it first
    }

    [Fact]
    public void BadBuffersAndAClosedStreamAreRefused()
    {
        using var camera = Sim.Open(0);
        using var frame = new CEvredorFrameDotNet();
        // Before OpenStream, queueing returns NODEV; after it, a frame with no buffer returns
        // INVAL.
        Assert.Equal(EVT_ERROR_NODEV, camera.QueueFrameBuffer(frame));
        Assert.Equal(EVT_SUCCESS, camera.OpenStream());
        Assert.Equal(EVT_ERROR_INVAL, camera.QueueFrameBuffer(frame));
        Assert.Equal(EVT_ERROR_INVAL, camera.AllocateFrameBuffer(frame, EEVT_FRAME_BUFFER_NONE));
        Assert.Equal(EVT_SUCCESS, camera.AllocateFrameBuffer(frame, EEVT_FRAME_BUFFER_DEFAULT));
        // A DEFAULT buffer allocates successfully, but queueing it returns INVAL here; Sim.Queued
        // queues zero-copy buffers.
        Assert.Equal(EVT_ERROR_INVAL, camera.QueueFrameBuffer(frame));
        camera.CloseStream();
        Assert.Equal(EVT_ERROR_NODEV, camera.WaitforFrame(frame, 1000));
    }
}
