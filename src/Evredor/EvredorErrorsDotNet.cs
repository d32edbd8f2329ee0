namespace Evredor;
/// <summary>
/// The SDK's result codes, errno numbers as the native calls return them.
/// </summary>
public enum EvredorErrorsDotNet
{
    EVT_SUCCESS = 0,
    EVT_ERROR_IO = 5,
    EVT_ERROR_AGAIN = 11,
    EVT_ERROR_NODEV = 19,
    EVT_ERROR_INVAL = 22,
}
