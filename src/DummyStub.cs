/*
 * Dispatches requests for one IDummy instance on one connection on the server side. Receive reads
 * the module and function ids and then does one of three things: it answers the connect handshake
 * with the stub id and server version, passes a released reference count on, or forwards the call
 * to the instance. Each reply is a freshly allocated stream, and the request stream is freed in
 * every handled case.
 */
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Licenses
{
    internal class DummyStub : IStub
    {
        internal IDummy Instance { get; }
        public int Id { get; }
        private readonly byte mModuleId;
        private readonly ConnectionHandler mConnection;
        public object Key { get; }
        /// <summary>
        /// The count starts at 1, and proxies give back all the references they gathered in a
        /// single DUMMY__REMOVE_REF message.
        /// </summary>
        private int mReferenceCount = 1;
        private readonly IInterfaceBrokers mBrokers;
        /// <summary>
        /// This must equal DummyConnector's CLIENT_VERSION, or the assertion in Connect fails on
        /// the client.
        /// </summary>
        private const string SERVER_VERSION = "1.0.0";
    
        internal DummyStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IDummy instance)
        {
            mModuleId = ch.GetModuleId("licenses");
            Key = key;
            Id = id;
            mConnection = ch;
            mBrokers = brokers;
            Instance = instance;
        }
    
        public bool LogCall(int methodId)
        {
            return true;
        }
    
        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            ByteStream toSend = null;
            byte moduleId = ByteMarshaller.Decode(data.Reader, ch);
            int functionId = IntMarshaller.Decode(data.Reader, ch);
            FunctionID functionEnumId = (FunctionID)functionId;
    
            switch (functionEnumId)
            {
                case FunctionID.DUMMY__CONNECT:
                {
                    // The reply size is the 4-byte stub id plus the encoded version string; the
                    // request is freed before encoding because nothing more is read from it.
                    int size = 0;
                    size += DummyMarshaller.SizeOf(Instance);
                    size += StringMarshaller.SizeOf(SERVER_VERSION);
                    toSend = ch.Allocate(size);
                    ch.Free(data);
                    DummyMarshaller.Encode(toSend.Writer, Instance, ch, mBrokers);
                    StringMarshaller.Encode(toSend.Writer, SERVER_VERSION, ch);
                    break;
                }
                case FunctionID.DUMMY__REMOVE_REF:
                {
                    // The amount has to be read before the request stream is freed.
                    int amount = IntMarshaller.Decode(data.Reader, ch);
                    DecreaseReferenceCountLocked(amount);
                    toSend = ch.Allocate(0);
                    ch.Free(data);
                    break;
                }
                case FunctionID.DUMMY_DUMMY:
                {
                    ch.Free(data);
                    Instance.Dummy();
                    int size = 0;
                    toSend = ch.Allocate(size);
                    break;
                }
                default:
                    // Any function id outside the three FunctionID values lands here.
                    Dus.Fatal("Unsupported method: " + functionId, "DUS");
                    break;
            }
            return toSend;
        }

        public void IncreaseReferenceCount()
        {
            mReferenceCount++;
        }
    
        /// <summary>
        /// For example, a count of 2 minus an amount of 3 gives -1, which fails the assertion.
        /// </summary>
        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0, "Negative reference count", "DUS");
            return mReferenceCount;
        }
    
        private void DecreaseReferenceCountLocked(int amount)
        {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IDummy));
        }
    }
}
