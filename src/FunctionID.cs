/*
 * Function ids sent after the module id; the connect handshake uses 0.
 */
namespace Ixvera.IFace.Licenses
{
    public enum FunctionID
    {
        DUMMY__CONNECT = 0,
        DUMMY__REMOVE_REF = 1,
        DUMMY_DUMMY = 2
    }
}
