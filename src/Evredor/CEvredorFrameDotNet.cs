/*
 * Wraps one native frame held in a 56-byte block, which is built in place and owned by this object
 * until Dispose. The camera and AVI wrappers reach the frame through NativeFrame. Convert turns
 * another frame into this one by handing both native pointers to the converter with the chosen
 * color, bit-depth and alignment settings. The nested enums supply the integer codes that these
 * calls take.
 */
using System;
namespace Evredor;
public partial class CEvredorFrameDotNet : IDisposable
{
    private unsafe CEvredorFrame* evredorFrame;
    /// <summary>
    /// Allocates 56 bytes, then constructs the native frame, without a buffer, in that memory.
    /// </summary>
    public unsafe CEvredorFrameDotNet()
    {
        // A null result from Alloc leaves the field null, and no constructor runs then.
        var memory = (CEvredorFrame*)NativeMethods.Alloc(56ul);
        CEvredorFrame* frame;
        try
        {
            frame = memory != null ? NativeMethods.ConstructFrame(memory) : null;
        }
        catch
        {
            // If the native constructor throws, the block is freed with its allocation size and
            // the exception is rethrown.
            NativeMethods.Free(memory, 56ul);
            throw;
        }
        evredorFrame = frame;
        global::System.GC.KeepAlive(this);
    }
    private unsafe void ReleaseNative()
    {
        var frame = evredorFrame;
        if (frame is not null)
        {
            NativeMethods.DestructFrame(frame);
            NativeMethods.Free(frame, 56ul);
            // Nulling the field makes repeated Dispose calls skip the destructor and the free.
            evredorFrame = null;
        }
        global::System.GC.KeepAlive(this);
    }
    
    public unsafe IntPtr NativeFrame
    {
        get
        {
            // Returns the raw address, which is IntPtr.Zero after Dispose. The block it points to
            // is freed by Dispose.
            IntPtr framePtr = new(evredorFrame);
            global::System.GC.KeepAlive(this);
            return framePtr;
        }
    }
    
    public unsafe EvredorErrorsDotNet Convert(CEvredorFrameDotNet frameSrc, EPIX_CONVERT_COLOR convertColor, EPIX_CONVERT_BIT_DEPTH convertBitDepth, EPIX_CONVERT_ALIGNMENT align, IntPtr linesReorderHandle)
    {
        // The private field of the other instance is readable here because it is the same class.
        // The cast to CEvredorFrameBase keeps the same address and lets the converter read the
        // source through its 48-byte base view.
        var pframeSrc = (CEvredorFrameBase*)frameSrc.evredorFrame;
        // Enum values go over as ints unchanged. For example, EEVT_CONVERT_8BIT goes as 8 and
        // EEVT_COLOR_CONVERT_BILINEAR_BGR goes as 11. linesReorderHandle becomes a raw pointer, so
        // IntPtr.Zero passes null.
        var result = NativeMethods.ConvertFrame(evredorFrame, pframeSrc, (int)convertColor, (int)convertBitDepth, (int)align, linesReorderHandle.ToPointer());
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
    /// <summary>
    /// EEVT_FRAME_BUFFER_NONE is 255, not the next value after DEFAULT and ZERO_COPY.
    /// AllocateFrameBuffer passes the chosen member to native code as that int.
    /// </summary>
    public enum EFRAME_BUFFER_TYPE
    {
        EEVT_FRAME_BUFFER_NONE = 255,
        EEVT_FRAME_BUFFER_DEFAULT = 0,
        EEVT_FRAME_BUFFER_ZERO_COPY = 1,
    }
    public enum EPIX_CONVERT_ALIGNMENT
    {
        EEVT_ALIGN_NONE = 0,
        EEVT_ALIGN_LEFT = 1,
    }
    
    /// <summary>
    /// Values do not follow declaration order: TIF is 1 and BMP is 2.
    /// </summary>
    public enum EFRAME_SAVE_FILE_TYPE
    {
        EEVT_FILETYPE_RAW = 0,
        EEVT_FILETYPE_BMP = 2,
        EEVT_FILETYPE_TIF = 1,
    }
    
    /// <summary>
    /// Each member holds the bit count itself, such as 1, 8 or 16, and 0 means no change.
    /// </summary>
    public enum EPIX_CONVERT_BIT_DEPTH
    {
        EEVT_CONVERT_NONE = 0,
        EEVT_CONVERT_1BIT = 1,
        EEVT_CONVERT_8BIT = 8,
        EEVT_CONVERT_16BIT = 16,
    }
    
    public enum EPIX_CONVERT_COLOR
    {
        EEVT_COLOR_CONVERT_NONE = 0,
        EEVT_COLOR_CONVERT_NEARESTNEIGHBOR_RGB = 1,
        EEVT_COLOR_CONVERT_NEARESTNEIGHBOR_BGR = 9,
        EEVT_COLOR_CONVERT_BILINEAR_RGB = 3,
        EEVT_COLOR_CONVERT_BILINEAR_BGR = 11,
    }
    
    /// <summary>
    /// Every member has an explicit value, so reordering or inserting members does not change any
    /// code passed as an int.
    /// </summary>
    public enum EPixelFormat
    {
        EGVSP_PIX_UNKOWN = 0,
        EGVSP_PIX_MONO8 = 17301505,
        EGVSP_PIX_MONO10 = 17825795,
        EGVSP_PIX_MONO10_PACKED = 17563652,
        EGVSP_PIX_MONO12 = 17825797,
        EGVSP_PIX_MONO12_PACKED = 17563654,
        EGVSP_PIX_BAYGB8 = 17301514,
        EGVSP_PIX_BAYGB10 = 17825806,
        EGVSP_PIX_BAYGB10_PACKED = 17563688,
        EGVSP_PIX_BAYGB12 = 17825810,
        EGVSP_PIX_BAYGB12_PACKED = 17563692,
        EGVSP_PIX_BAYGR8 = 17301512,
        EGVSP_PIX_BAYGR10 = 17825804,
        EGVSP_PIX_BAYGR10_PACKED = 17563686,
        EGVSP_PIX_BAYGR12 = 17825808,
        EGVSP_PIX_BAYGR12_PACKED = 17563690,
        EGVSP_PIX_BAYRG8 = 17301513,
        EGVSP_PIX_BAYRG10 = 17825805,
        EGVSP_PIX_BAYRG10_PACKED = 17563687,
        EGVSP_PIX_BAYRG12 = 17825809,
        EGVSP_PIX_BAYRG12_PACKED = 17563691,
        EGVSP_PIX_BAYBG8 = 17301515,
        EGVSP_PIX_BAYBG10 = 17825807,
        EGVSP_PIX_BAYBG10_PACKED = 17563689,
        EGVSP_PIX_BAYBG12 = 17825811,
        EGVSP_PIX_BAYBG12_PACKED = 17563693,
        EGVSP_PIX_RGB8 = 35127316,
        EGVSP_PIX_RGB10 = 36700184,
        EGVSP_PIX_RGB12 = 36700186,
        EGVSP_PIX_BGR8 = 35127317,
        EGVSP_PIX_BGR10 = 36700185,
        EGVSP_PIX_BGR12 = 36700187,
        EGVSP_PIX_YUV411_PACKED = 34340894,
        EGVSP_PIX_YUV422_PACKED = 34603039,
        EGVSP_PIX_YUV444_PACKED = 35127328,
        EUNPACK_PIX_MONO8 = 285753345,
        EUNPACK_PIX_MONO16 = 286277634,
        EUNPACK_PIX_BAYGB8 = 285753347,
        EUNPACK_PIX_BAYGB16 = 286277636,
        EUNPACK_PIX_BAYGR8 = 285753354,
        EUNPACK_PIX_BAYGR16 = 286277643,
        EUNPACK_PIX_BAYRG8 = 285753356,
        EUNPACK_PIX_BAYRG16 = 286277645,
        EUNPACK_PIX_BAYBG8 = 285753358,
        EUNPACK_PIX_BAYBG16 = 286277647,
        EUNPACK_PIX_RGB8 = 319324165,
        EUNPACK_PIX_RGB16 = 319848454,
        EUNPACK_PIX_BGR8 = 319324167,
        EUNPACK_PIX_BGR16 = 319848456,
        EUNPACK_PIX_YUV8 = 319324169,
        ECONVERT_PIX_MONO8 = 554188801,
        ECONVERT_PIX_MONO16 = 554713090,
        ECONVERT_PIX_BAYGB8 = 554188803,
        ECONVERT_PIX_BAYGB16 = 554713092,
        ECONVERT_PIX_BAYGR8 = 554188810,
        ECONVERT_PIX_BAYGR16 = 554713099,
        ECONVERT_PIX_RGB8 = 587759621,
        ECONVERT_PIX_RGB16 = 588283910,
        ECONVERT_PIX_BGR8 = 587759623,
        ECONVERT_PIX_BGR16 = 588283912,
        ECONVERT_PIX_YUV8 = 587759625,
    }
}
