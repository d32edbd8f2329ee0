/*
 * Wraps one native AVI file object that lives in a 296-byte block from the native allocator and is
 * built in place, so this wrapper owns it until Dispose. Open, Append and Close pass that pointer
 * straight to the native calls and cast the integer result to EvredorErrorsDotNet. Append takes
 * its frame from CEvredorFrameDotNet through the NativeFrame pointer. Dispose destructs and frees
 * the block, then leaves a null pointer behind.
 */
using System;
namespace Evredor;
public class CEvredorAVIFileDotNet : IDisposable
{
    private unsafe CEvredorAVIFile* evredorAVIFile;
    public unsafe CEvredorAVIFileDotNet()
    {
        // If Alloc returns null, no constructor runs and the field stays null.
        var memory = (CEvredorAVIFile*)NativeMethods.Alloc(296ul);
        CEvredorAVIFile* aviFile;
        try
        {
            aviFile = memory != null ? NativeMethods.ConstructAviFile(memory) : null;
        }
        catch
        {
            // A throwing constructor would otherwise leak the block, so it is freed with its
            // allocation size before the exception is rethrown.
            NativeMethods.Free(memory, 296ul);
            throw;
        }
        evredorAVIFile = aviFile;
        global::System.GC.KeepAlive(this);
    }
    /// <summary>
    /// Runs the destructor and then frees the memory, with the same 296-byte size used to allocate
    /// it.
    /// </summary>
    private unsafe void ReleaseNative()
    {
        var aviFile = evredorAVIFile;
        if (aviFile is not null)
        {
            NativeMethods.DestructAviFile(aviFile);
            NativeMethods.Free(aviFile, 296ul);
            // Clearing the field makes a second Dispose skip the destructor and the free.
            evredorAVIFile = null;
        }
        global::System.GC.KeepAlive(this);
    }
    public unsafe IntPtr DataPtr
    {
        get
        {
            var dataPtr = (IntPtr)evredorAVIFile;
            global::System.GC.KeepAlive(this);
            return dataPtr;
        }
    }
    public unsafe EvredorErrorsDotNet Open()
    {
        var result = NativeMethods.OpenAviFile(evredorAVIFile);
        global::System.GC.KeepAlive(this);
        return (EvredorErrorsDotNet)result;
    }
    public unsafe EvredorErrorsDotNet Append(CEvredorFrameDotNet frame)
    {
        var result = NativeMethods.AppendAviFrame(evredorAVIFile, (CEvredorFrame*)frame.NativeFrame);
        global::System.GC.KeepAlive(this);
        return (EvredorErrorsDotNet)result;
    }
    public unsafe EvredorErrorsDotNet Close()
    {
        var result = NativeMethods.CloseAviFile(evredorAVIFile);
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
