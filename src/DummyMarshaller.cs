/*
 * Sends an IDummy across a connection as only a 4-byte stub id, so SizeOf is fixed. A client
 * writes its proxy's stub id and maps ids it receives to proxies. A server writes the id of its
 * instance's stub and maps ids back to that instance.
 */
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Licenses
{
    public static class DummyMarshaller
    {
        public static int SizeOf(IDummy value)
        {
            return sizeof(int);
        }
    
        public static void Encode(BinaryWriter toSend, IDummy dummy, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            if (!ch.IsServer)
            {
                // On the client the value must be a proxy, because an IDummy that is not an IProxy
                // leaves impl null.
                IProxy impl=dummy as IProxy;
                toSend.Write(impl.StubId);
            }
            else
            {
                // This reuses the stub for this instance if one exists, or builds one through the
                // broker.
                var stub = ch.GetOrCreateStub(dummy, typeof(IDummy), (key, id, handler) => brokers.Licenses.MakeDummyStub(key, id, handler, brokers, dummy));
                toSend.Write(stub.Id);
            }
        }
    
        public static IDummy Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IDummy result = null;
            int stubId = data.ReadInt32();
            if (!ch.IsServer)
            {
                result = ch.GetOrCreateProxy(stubId, (s, handler) => brokers.Licenses.MakeDummyProxy(s, handler, brokers)) as IDummy;
            }
            else
            {
                IStub stub = ch.GetStub(stubId);
                result = brokers.Licenses.GetDummyInstance(stub);
            }
            return result;
        }
    }
}
