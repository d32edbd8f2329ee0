namespace Evredor;
/// <summary>
/// The kind of GenICam feature that names a parameter; the SDK writes it as an int.
/// </summary>
public enum EvtParamDataType
{
    EEVT_PARAM_INT = 1,
    EEVT_PARAM_FLOAT = 2,
    EEVT_PARAM_BOOL = 3,
    EEVT_PARAM_ENUM = 4,
    EEVT_PARAM_STRING = 5,
    EEVT_PARAM_COMMAND = 6,
}
