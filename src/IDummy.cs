/*
 * The single remote operation that proxies forward to the server instance.
 */
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Licenses
{
    public interface IDummy
    {
        void Dummy();
    }
}
