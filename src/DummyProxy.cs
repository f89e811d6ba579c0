/*
 * Stands in on the client for a server IDummy, addressed by stub id. Each call sends a 9-byte
 * header (stub id, module id, function id) and waits for the reply. Reference counting lets a
 * single release message, sent by ReleaseReferences or by the finalizer, give back every reference
 * the proxy has gathered.
 */
using System;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Licenses
{
    internal class DummyProxy : IDummy, IProxy
    {
        public int StubId { get; }
        private bool mDisposed = false;
        private ConnectionHandler mConnectionHandler;
        /// <summary>
        /// The count starts at 1 for the reference the proxy was created for, and ReleaseReferences
        /// sends the whole count so the stub subtracts it in one step; for example, 3 gathered
        /// references give one message carrying 3.
        /// </summary>
        private int mReferenceCount = 1;
        private readonly IInterfaceBrokers mBrokers;
    
        internal DummyProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("licenses");
        }

        ~DummyProxy()
        {
            // Exceptions are swallowed because in .NET an exception that escapes a finalizer ends
            // the process.
            try
            {
                if (!mDisposed)
                {
                    ReleaseReferences();
                }
            }
            catch(Exception)
            {
            }
        }
    
        public void ReleaseReferences()
        {
            mDisposed = true;
            if (mConnectionHandler.IsConnected)
            {
                // Thirteen bytes is the 9-byte header plus the 4-byte reference count.
                const int OFFSET_SIZE = 13;
                ByteStream toSend = mConnectionHandler.Allocate(OFFSET_SIZE);
                IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, (int)FunctionID.DUMMY__REMOVE_REF, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
                ByteStream received = mConnectionHandler.Send(toSend, true);
                mConnectionHandler.Free(received);
            }
            
            // The proxy is removed from the handler even when the connection is down and no
            // message went out.
            mConnectionHandler.RemoveProxy(StubId);
        }
    
        public void IncreaseReferenceCount()
        {
            lock (this)
            {
                ++mReferenceCount;
            }
        }
    
        public ConnectionHandler GetConnectionHandler()
        {
            return mConnectionHandler;
        }
    
        public void Dummy()
        {
            const int OFFSET_SIZE = 9;
            ByteStream toSend = mConnectionHandler.Allocate(OFFSET_SIZE);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.DUMMY_DUMMY, mConnectionHandler);
    
            ByteStream received = mConnectionHandler.Send(toSend, true);
            mConnectionHandler.Free(received);
            // This stops the proxy from being finalized while the call is in flight, which would
            // send the release message too early.
            GC.KeepAlive(this);
        }
    
        private readonly byte mModuleId;
    }
}
