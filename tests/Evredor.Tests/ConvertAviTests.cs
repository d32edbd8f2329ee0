/*
 * Tests conversion and AVI recording on frames from the two listed devices. Device 0 gives Mono8
 * and device 1 gives BayerRG8, both 64×48, with each pixel equal to Sim.Pattern of its position
 * and the frame id. Each test grabs a frame, converts it, then reads the result's native fields
 * and pixels through Sim. The AVI tests write the file name into native memory before Open and
 * then parse the header bytes of the finished file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Evredor;
using Xunit;
using static Evredor.CEvredorFrameDotNet;
using static Evredor.CEvredorFrameDotNet.EPIX_CONVERT_ALIGNMENT;
using static Evredor.CEvredorFrameDotNet.EPIX_CONVERT_BIT_DEPTH;
using static Evredor.CEvredorFrameDotNet.EPIX_CONVERT_COLOR;
using static Evredor.EvredorErrorsDotNet;

public class ConvertAviTests
{
    /// <summary>
    /// The camera is disposed when Grab returns, while the caller owns the returned frame and
    /// disposes it.
    /// </summary>
    static CEvredorFrameDotNet Grab(int device)
    {
        using var camera = Sim.Open(device);
        camera.OpenStream();
        var frame = Sim.Queued(camera);
        Assert.Equal(EVT_SUCCESS, camera.WaitforFrame(frame, 1000));
        return frame;
    }

    // At (1, 0), a green site of BayerRG8 whose value is id + 1: red (0, 0) is id, blue (1, 1) id + 3.
    [Theory]
    [InlineData(EEVT_COLOR_CONVERT_NEARESTNEIGHBOR_RGB, 0, 1, 3)]
    [InlineData(EEVT_COLOR_CONVERT_NEARESTNEIGHBOR_BGR, 3, 1, 0)]
    [InlineData(EEVT_COLOR_CONVERT_BILINEAR_RGB, 1, 1, 3)]
    [InlineData(EEVT_COLOR_CONVERT_BILINEAR_BGR, 3, 1, 1)]
    public unsafe void DemosaicsAColourFrame(EPIX_CONVERT_COLOR color, int c0, int c1, int c2)
    {
        using var source = Grab(1);
        using var result = new CEvredorFrameDotNet();
        Assert.Equal(EVT_SUCCESS, result.Convert(source, color, EEVT_CONVERT_8BIT, EEVT_ALIGN_NONE, IntPtr.Zero));
        // Only the BGR rows put blue (offset 3) first, so c0 == 3 picks the output format.
        var format = c0 == 3 ? EPixelFormat.ECONVERT_PIX_BGR8 : EPixelFormat.ECONVERT_PIX_RGB8;
        Assert.Equal((64u, 48u, (uint)format), (Sim.U32(result, 0), Sim.U32(result, 4), Sim.U32(result, 8)));
        var id = (int)Sim.Id(source);
        // Adding 3 skips the three bytes of pixel (0, 0) to reach pixel (1, 0).
        var pixel = Sim.Image(result) + 3;
        Assert.Equal((id + c0, id + c1, id + c2), (pixel[0], pixel[1], pixel[2]));
    }

    [Theory]
    [InlineData(EEVT_ALIGN_LEFT, 8)]
    [InlineData(EEVT_ALIGN_NONE, 0)]
    public unsafe void WidensToSixteenBits(EPIX_CONVERT_ALIGNMENT align, int shift)
    {
        using var source = Grab(0);
        using var result = new CEvredorFrameDotNet();
        Assert.Equal(EVT_SUCCESS, result.Convert(source, EEVT_COLOR_CONVERT_NONE, EEVT_CONVERT_16BIT, align, IntPtr.Zero));
        Assert.Equal((uint)EPixelFormat.ECONVERT_PIX_MONO16, Sim.U32(result, 8));
        // For (5, 7), Pattern gives 5 + 14 + id = id + 19 as a byte. Left alignment moves it into
        // the high byte (shift 8), and no alignment keeps it low. The index 7 * 64 + 5 = 453
        // counts 16-bit samples with no row padding.
        Assert.Equal(Sim.Pattern(5, 7, Sim.Id(source)) << shift, ((ushort*)Sim.Image(result))[7 * 64 + 5]);
    }

    [Fact]
    public void RefusesUnsupportedSourcesAndOptions()
    {
        using var source = Grab(1);
        using var result = new CEvredorFrameDotNet();
        // Casts raw ints so values outside the named members can be passed. With (3, 8, 0) as the
        // accepted baseline, each refused call changes a single argument.
        EvredorErrorsDotNet Convert(CEvredorFrameDotNet src, int c, int d, int a) => result.Convert(src, (EPIX_CONVERT_COLOR)c, (EPIX_CONVERT_BIT_DEPTH)d, (EPIX_CONVERT_ALIGNMENT)a, IntPtr.Zero);
        Assert.Equal(EVT_ERROR_INVAL, Convert(source, 2, 8, 0));
        Assert.Equal(EVT_ERROR_INVAL, Convert(source, 3, 12, 0));
        Assert.Equal(EVT_ERROR_INVAL, Convert(source, 3, 8, 2));
        using var empty = new CEvredorFrameDotNet();
        // A frame that never received image data is refused as a source.
        Assert.Equal(EVT_ERROR_INVAL, Convert(empty, 3, 8, 0));
        Assert.Equal(EVT_SUCCESS, Convert(source, 3, 8, 0));
        Assert.Equal(EVT_ERROR_INVAL, Convert(result, 3, 8, 0)); // an RGB8 source
    }

    /// <summary>
    /// Writes a NUL-terminated UTF-8 name at the start of the AVI object's native data, where Open
    /// reads it.
    /// </summary>
    static void Name(CEvredorAVIFileDotNet aviFile, string name)
    {
        var bytes = Encoding.UTF8.GetBytes(name + "\0");
        Marshal.Copy(bytes, 0, aviFile.DataPtr, bytes.Length);
    }

    [Fact]
    public void RecordsAnAviThroughTheCamera()
    {
        // A unique temporary name keeps concurrent runs from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), $"evredor-{Guid.NewGuid():N}.avi");
        using var camera = Sim.Open(1);
        using var aviFile = new CEvredorAVIFileDotNet();
        Name(aviFile, path);
        Assert.Equal(EVT_SUCCESS, camera.AVIOpen(aviFile));
        camera.OpenStream();
        using var frame = Sim.Queued(camera);
        using var bgr = new CEvredorFrameDotNet();
        for (int n = 0; n < 5; n++)
        {
            Assert.Equal(EVT_SUCCESS, camera.WaitforFrame(frame, 1000));
            bgr.Convert(frame, EEVT_COLOR_CONVERT_BILINEAR_BGR, EEVT_CONVERT_8BIT, EEVT_ALIGN_NONE, IntPtr.Zero);
            Assert.Equal(EVT_SUCCESS, camera.AVIAppend(aviFile, bgr));
            camera.QueueFrameBuffer(frame);
        }
        // The raw BayerRG8 frame is refused after the converted BGR frames were accepted.
        Assert.Equal(EVT_ERROR_INVAL, camera.AVIAppend(aviFile, frame));
        Assert.Equal(EVT_SUCCESS, camera.AVIClose(aviFile));
        var avi = File.ReadAllBytes(path);
        File.Delete(path);
        // Standard RIFF layout: "RIFF" at 0, the "AVI " form type at 8, and after LIST and hdrl
        // the "avih" chunk id at 24.
        Assert.Equal(("RIFF", "AVI ", "avih"), (Encoding.ASCII.GetString(avi, 0, 4), Encoding.ASCII.GetString(avi, 8, 4), Encoding.ASCII.GetString(avi, 24, 4)));
        // The avih data starts at 32, so dwTotalFrames sits at 48 and dwWidth and dwHeight at 64
        // and 68.
        Assert.Equal((5, 64, 48), (BitConverter.ToInt32(avi, 48), BitConverter.ToInt32(avi, 64), BitConverter.ToInt32(avi, 68)));
    }

    [Fact]
    public void RefusesAnEmptyNameAnUnwritableFileAndAClosedFile()
    {
        using var aviFile = new CEvredorAVIFileDotNet();
        using var frame = Grab(0);
        // The name is still unset here, so Open returns INVAL; an unwritable path gives IO, and
        // appending to a file that never opened gives INVAL.
        Assert.Equal(EVT_ERROR_INVAL, aviFile.Open());
        Name(aviFile, "/nonexistent-dir/out.avi");
        Assert.Equal(EVT_ERROR_IO, aviFile.Open());
        Assert.Equal(EVT_ERROR_INVAL, aviFile.Append(frame));
    }
}
