/*
 * An exception whose message is copied from a native null-terminated string.
 */
using System;
namespace Evredor;
internal class CEvredorCameraDotNetException : Exception
{
    public unsafe CEvredorCameraDotNetException(sbyte* message)
        : base(new string(message))
    {
    }
}
