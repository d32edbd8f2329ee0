/*
 * Declares the P/Invoke boundary. Each extern maps one native SDK function, and most of them
 * return an int result code with the errno values of EvredorErrorsDotNet. The Construct functions
 * take a block of memory and return it as a typed pointer, so the managed side supplies that
 * block, with Alloc and Free, and pairs every Construct with its Destruct.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Native memory, and one entry point of the camera SDK (libEvredorCamera) for every other step.
/// </summary>
internal static unsafe class NativeMethods
{
    /// <summary>
    /// The runtime adds the platform's prefix and suffix when it probes, for example
    /// libEvredorCamera.so on Linux.
    /// </summary>
    private const string Sdk = "EvredorCamera";
    /// <summary>
    /// NativeMemory.Alloc throws OutOfMemoryException instead of returning null.
    /// </summary>
    public static void* Alloc(ulong size) => NativeMemory.Alloc((nuint)size);
    public static void Free(void* memory, ulong size) => NativeMemory.Free(memory);
    public static void Free(void* memory) => NativeMemory.Free(memory);

    /// <summary>
    /// Returns a NUL-terminated char pointer rather than a marshalled string, so the caller turns
    /// it into a string.
    /// </summary>
    [DllImport(Sdk)] public static extern sbyte* GetSdkVersionString();
    /// <summary>
    /// The caller passes an array and its capacity, and the native side writes how many entries it
    /// filled through count.
    /// </summary>
    [DllImport(Sdk)] public static extern int ListDevices(GigEVisionDeviceInfo* list, uint capacity, uint* count);
    [DllImport(Sdk)] public static extern CEvredorCamera* ConstructCamera(CEvredorCamera* memory);
    [DllImport(Sdk)] public static extern void DestructCamera(CEvredorCamera* camera);
    [DllImport(Sdk)] public static extern int OpenCamera(CEvredorCamera* camera, GigEVisionDeviceInfo* deviceInfo);
    [DllImport(Sdk)] public static extern int CloseCamera(CEvredorCamera* camera);
    [DllImport(Sdk)] public static extern sbyte* GetCameraGenICamXml(CEvredorCamera* camera);
    /// <summary>
    /// With the default CharSet, name is marshalled as a NUL-terminated byte string.
    /// </summary>
    [DllImport(Sdk)] public static extern int GetCameraParamAttribute(CEvredorCamera* camera, string name, EvtParamAttribute* attribute);
    [DllImport(Sdk)] public static extern int OpenCameraStream(CEvredorCamera* camera);
    [DllImport(Sdk)] public static extern int CloseCameraStream(CEvredorCamera* camera);
    [DllImport(Sdk)] public static extern int AllocateCameraFrameBuffer(CEvredorCamera* camera, CEvredorFrame* frame, int bufferType);
    [DllImport(Sdk)] public static extern int QueueCameraFrameBuffer(CEvredorCamera* camera, CEvredorFrame* frame);
    [DllImport(Sdk)] public static extern int ReleaseCameraFrameBuffer(CEvredorCamera* camera, CEvredorFrame* frame);
    /// <summary>
    /// timeout is in milliseconds; StreamTests shows that an expired wait returns EVT_ERROR_AGAIN.
    /// </summary>
    [DllImport(Sdk)] public static extern int WaitCameraFrame(CEvredorCamera* camera, CEvredorFrame* frame, int timeout);
    [DllImport(Sdk)] public static extern ulong GetDroppedFrameCount(CEvredorCamera* camera);
    [DllImport(Sdk)] public static extern CEvredorFrame* ConstructFrame(CEvredorFrame* memory);
    [DllImport(Sdk)] public static extern void DestructFrame(CEvredorFrame* frame);
    /// <summary>
    /// Every caller shown passes IntPtr.Zero for linesReorderHandle.
    /// </summary>
    [DllImport(Sdk)] public static extern int ConvertFrame(CEvredorFrame* dst, CEvredorFrameBase* src, int color, int bitDepth, int align, void* linesReorderHandle);
    [DllImport(Sdk)] public static extern CEvredorAVIFile* ConstructAviFile(CEvredorAVIFile* memory);
    [DllImport(Sdk)] public static extern void DestructAviFile(CEvredorAVIFile* aviFile);
    /// <summary>
    /// Takes no file name: the name has to be written into the object's own memory first, as
    /// Program and ConvertAviTests do.
    /// </summary>
    [DllImport(Sdk)] public static extern int OpenAviFile(CEvredorAVIFile* aviFile);
    [DllImport(Sdk)] public static extern int AppendAviFrame(CEvredorAVIFile* aviFile, CEvredorFrame* frame);
    [DllImport(Sdk)] public static extern int CloseAviFile(CEvredorAVIFile* aviFile);
}
