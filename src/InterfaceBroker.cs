/*
 * Holds the factories for Dummy proxies and stubs, which are virtual so a subclass can supply its
 * own; InterfaceBrokers holds one default broker.
 */
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Licenses
{
    public class InterfaceBroker
    {
        ///<summary>Make a DummyProxy.</summary>
        public virtual IProxy MakeDummyProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new DummyProxy(id, ch, brokers);
        }
    
        ///<summary>Makes a DummyStub.</summary>
        public virtual IStub MakeDummyStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IDummy instance)
        {
            return new DummyStub(key, id, ch, brokers, instance);
        }
    
        ///<summary>Returns the instance behind a DummyStub.</summary>
        public virtual IDummy GetDummyInstance(IStub stub)
        {
            // The stub must be a DummyStub; with any other IStub the as-cast gives null and this
            // throws NullReferenceException.
            return (stub as DummyStub).Instance;
        }
    }
    
    public class InterfaceBrokers : IInterfaceBrokers
    {
        public InterfaceBrokers(){
            Licenses = new InterfaceBroker();
        }

        public InterfaceBroker Licenses { get; }
    }
}
