/*
 * Owns a 4-byte native block whose address DataPtr hands to GetParamAttribute. ParamDataType reads
 * the first int of that same block as an EvtParamDataType.
 */
using System;
namespace Evredor;
public class EvtParamAttributeDotNet : IDisposable
{
    private unsafe EvtParamAttribute* evtParamAttribute;
    
    public unsafe EvtParamAttributeDotNet()
    {
        evtParamAttribute = (EvtParamAttribute*)NativeMethods.Alloc(4ul);
        global::System.GC.KeepAlive(this);
    }
    private unsafe void ReleaseNative()
    {
        // Frees the block with the unsized Free.
        NativeMethods.Free(evtParamAttribute);
        evtParamAttribute = null;
        global::System.GC.KeepAlive(this);
    }
    /// <summary>
    /// This dereferences the block directly, so it is only usable before Dispose nulls the pointer.
    /// </summary>
    public unsafe EvtParamDataType ParamDataType => (EvtParamDataType)(*(int*)evtParamAttribute);
    public unsafe IntPtr DataPtr
    {
        get
        {
            var dataPtr = (IntPtr)evtParamAttribute;
            global::System.GC.KeepAlive(this);
            return dataPtr;
        }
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
