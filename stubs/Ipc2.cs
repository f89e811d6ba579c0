// Stand-in for the maker's Ixvera.Proglibs.Ipc2 library (no registry serves it): a small working IPC
// over TCP on this machine, with only the members that Back end calls. A server listens on a free
// port and writes it to <temp>/ipc2/<NAME>.port; a client reads that file and connects. Each side
// has a ConnectionHandler that exchanges frames [int length][byte CALL or REPLY][message].
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Proglibs.Ipc2
{
    ///<summary>A message in memory.</summary>
    public class ByteStream
    {
        internal ByteStream(MemoryStream stream)
        {
            BaseStream = stream;
            Reader = new BinaryReader(stream);
            Writer = new BinaryWriter(stream);
        }

        public MemoryStream BaseStream { get; }
        public BinaryReader Reader { get; }
        public BinaryWriter Writer { get; }
    }

    public static class IntMarshaller
    {
        public static void Encode(BinaryWriter toSend, int value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static int Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadInt32();
        }
    }

    public static class ByteMarshaller
    {
        public static void Encode(BinaryWriter toSend, byte value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static byte Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadByte();
        }
    }

    ///<summary>A string as its byte count followed by its UTF-8 bytes.</summary>
    public static class StringMarshaller
    {
        public static int SizeOf(string value)
        {
            return sizeof(int) + Encoding.UTF8.GetByteCount(value);
        }

        public static void Encode(BinaryWriter toSend, string value, ConnectionHandler ch)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            toSend.Write(bytes.Length);
            toSend.Write(bytes);
        }

        public static string Decode(BinaryReader data, ConnectionHandler ch)
        {
            return Encoding.UTF8.GetString(data.ReadBytes(data.ReadInt32()));
        }
    }

    public interface IProxy
    {
        int StubId { get; }
        void ReleaseReferences();
        void IncreaseReferenceCount();
    }

    public interface IStub
    {
        int Id { get; }
        object Key { get; }
        bool LogCall(int methodId);
        ByteStream Receive(ByteStream data, ConnectionHandler ch);
        void IncreaseReferenceCount();
        int DecreaseReferenceCount(int amount);
    }

    ///<summary>Takes every call that comes in on a connection, in place of its stubs.</summary>
    public interface IReceiver
    {
        string GetProtocolChksum();
        bool LogCall(ByteStream data, ConnectionHandler connectionHandler);
        ByteStream Receive(ByteStream data, ConnectionHandler connectionHandler);
        void Disconnected(ConnectionHandler connectionHandler);
    }

    public interface IModuleEndpoint
    {
        int GetModuleId(string moduleName);
    }

    public static class Ipc
    {
        internal static string PortFile(string name)
        {
            return Path.Combine(Path.GetTempPath(), "ipc2", name + ".port");
        }

        ///<summary>Opens a connection to the server registered under that name, on host or on loopback.</summary>
        public static Stream CreateDataConnection(string name, string host = null)
        {
            string portFile = PortFile(name);
            if (!File.Exists(portFile))
            {
                throw new IOException("No " + name + " server is running (" + portFile + " is missing)");
            }
            string port = File.ReadAllText(portFile);
            try
            {
                return new TcpClient(host ?? "127.0.0.1", int.Parse(port)) { NoDelay = true }.GetStream();
            }
            catch (SocketException e)
            {
                throw new IOException("No " + name + " server answers on " + (host ?? "127.0.0.1") + ":" + port + ": " + e.Message, e);
            }
        }
    }

    ///<summary>One side of a connection: sends calls and answers the calls that come in.</summary>
    public class ConnectionHandler
    {
        private const byte CALL = 0;
        private const byte REPLY = 1;
        private readonly Stream mStream;
        private readonly IReceiver mReceiver;
        private readonly List<string> mModules;
        private readonly Connector mServer;
        private readonly BlockingCollection<byte[]> mReplies = new BlockingCollection<byte[]>();
        private readonly Dictionary<int, IStub> mStubs = new Dictionary<int, IStub>();
        private readonly Dictionary<(object, Type), IStub> mStubsByKey = new Dictionary<(object, Type), IStub>();
        private readonly Dictionary<int, WeakReference<IProxy>> mProxies = new Dictionary<int, WeakReference<IProxy>>();
        private int mLastStubId;

        ///<summary>A client's side: sends the receiver's protocol checksum, then serves the receiver.</summary>
        public ConnectionHandler(Stream connection, IReceiver receiver, List<string> modules)
            : this(connection, receiver, modules, receiver?.GetProtocolChksum(), null)
        {
        }

        internal ConnectionHandler(Stream connection, IReceiver receiver, List<string> modules, string protocolChksum, Connector server)
        {
            mStream = connection;
            mReceiver = receiver;
            mModules = modules;
            mServer = server;
            IsConnected = true;
            if (server == null)
            {
                new BinaryWriter(connection).Write(protocolChksum ?? "");
            }
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        public bool IsServer => mServer != null;

        public bool IsConnected { get; private set; }

        public byte GetModuleId(string moduleName)
        {
            return (byte)mModules.IndexOf(moduleName);
        }

        public ByteStream Allocate(int size)
        {
            return new ByteStream(new MemoryStream(size));
        }

        public void Free(ByteStream stream)
        {
            stream.BaseStream.Dispose();
        }

        ///<summary>Sends a call and returns its reply; this stand-in always waits for the reply.</summary>
        public ByteStream Send(ByteStream data, bool waitForReply)
        {
            lock (mReplies)
            {
                Write(CALL, data.BaseStream.ToArray());
                try
                {
                    return new ByteStream(new MemoryStream(mReplies.Take()));
                }
                catch (InvalidOperationException)
                {
                    throw new IOException("The connection closed before the reply came");
                }
            }
        }

        public void Disconnect()
        {
            IsConnected = false;
            mStream.Dispose();
        }

        ///<summary>The live stub of that instance and type, counted once more, else a new one.</summary>
        public IStub GetOrCreateStub(object instance, Type type, Func<object, int, ConnectionHandler, IStub> factory)
        {
            lock (mStubs)
            {
                if (mStubsByKey.TryGetValue((instance, type), out IStub stub))
                {
                    stub.IncreaseReferenceCount();
                    return stub;
                }
                stub = factory(instance, ++mLastStubId, this);
                mStubs[stub.Id] = stub;
                mStubsByKey[(instance, type)] = stub;
                return stub;
            }
        }

        public IStub GetStub(int id)
        {
            lock (mStubs)
            {
                mStubs.TryGetValue(id, out IStub stub);
                return stub;
            }
        }

        public void DecreaseStubReferenceCount(IStub stub, int amount, Type type)
        {
            lock (mStubs)
            {
                if (stub.DecreaseReferenceCount(amount) == 0)
                {
                    mStubs.Remove(stub.Id);
                    mStubsByKey.Remove((stub.Key, type));
                    Dus.Dus.Trace1("Stub " + stub.Id + " dropped", "IPC2", "", 0, "DecreaseStubReferenceCount");
                }
            }
        }

        ///<summary>The live proxy of that stub, counted once more, else a new one, held weakly.</summary>
        public IProxy GetOrCreateProxy(int stubId, Func<int, ConnectionHandler, IProxy> factory)
        {
            lock (mProxies)
            {
                if (mProxies.TryGetValue(stubId, out WeakReference<IProxy> held) && held.TryGetTarget(out IProxy proxy))
                {
                    proxy.IncreaseReferenceCount();
                    return proxy;
                }
                proxy = factory(stubId, this);
                mProxies[stubId] = new WeakReference<IProxy>(proxy);
                return proxy;
            }
        }

        public void RemoveProxy(int stubId)
        {
            lock (mProxies)
            {
                mProxies.Remove(stubId);
            }
        }

        private void Write(byte kind, byte[] message)
        {
            byte[] frame = new byte[5 + message.Length];
            BitConverter.TryWriteBytes(frame, message.Length);
            frame[4] = kind;
            message.CopyTo(frame, 5);
            lock (mStream)
            {
                mStream.Write(frame, 0, frame.Length);
            }
        }

        private void ReadLoop()
        {
            var reader = new BinaryReader(mStream);
            try
            {
                if (IsServer)
                {
                    string chksum = reader.ReadString();
                    if (chksum != "" && chksum != mServer.ProtocolChksum)
                    {
                        throw new IOException("Refused a client with protocol checksum " + chksum);
                    }
                    lock (mStubs)
                    {
                        mStubs[0] = mServer.StubFactory(null, 0, this);
                    }
                }
                while (true)
                {
                    int length = reader.ReadInt32();
                    byte kind = reader.ReadByte();
                    byte[] message = reader.ReadBytes(length);
                    if (kind == REPLY)
                    {
                        mReplies.Add(message);
                    }
                    else
                    {
                        Write(REPLY, Dispatch(message).BaseStream.ToArray());
                    }
                }
            }
            catch (Exception e)
            {
                Dus.Dus.Trace1("Connection ended: " + e.Message, "IPC2", "", 0, "ReadLoop");
            }
            finally
            {
                Disconnect();
                mReplies.CompleteAdding();
                if (IsServer)
                {
                    lock (mStubs)
                    {
                        mStubs.Clear();
                        mStubsByKey.Clear();
                    }
                    mServer.Forget(this);
                }
                mReceiver?.Disconnected(this);
            }
        }

        ///<summary>Hands a call [int stub id][byte module id][int method id][arguments] to the receiver, else to its stub.</summary>
        private ByteStream Dispatch(byte[] message)
        {
            var data = new ByteStream(new MemoryStream(message));
            if (mReceiver != null)
            {
                Trace(message, mReceiver.LogCall(data, this));
                return mReceiver.Receive(data, this);
            }
            int stubId = data.Reader.ReadInt32();
            IStub stub = GetStub(stubId);
            if (stub == null)
            {
                Dus.Dus.Fatal("Unknown stub: " + stubId, "IPC2");
            }
            Trace(message, stub.LogCall(BitConverter.ToInt32(message, 5)));
            return stub.Receive(data, this);
        }

        private static void Trace(byte[] message, bool logCall)
        {
            if (logCall)
            {
                Dus.Dus.Trace1("Call to stub " + BitConverter.ToInt32(message, 0) + ", module " + message[4] + ", function " + BitConverter.ToInt32(message, 5), "IPC2", "", 0, "Dispatch");
            }
        }
    }

    ///<summary>Publishes a server under a name, and connects clients to one.</summary>
    public class Connector
    {
        private readonly List<ConnectionHandler> mConnections = new List<ConnectionHandler>();
        private TcpListener mListener;
        private string mName;
        private List<string> mModules;

        internal string ProtocolChksum { get; private set; } = "";

        internal Func<object, int, ConnectionHandler, IStub> StubFactory { get; private set; }

        public void SetProtocolChksum(string protocolChksum)
        {
            ProtocolChksum = protocolChksum;
        }

        ///<summary>Listens on a free port, on loopback or, with allowRemote, on every interface, and publishes it.</summary>
        public void RegisterServerImpl(string name, bool allowRemote, Type interfaceType, object instance, Func<object, int, ConnectionHandler, IStub> stubFactory, List<string> modules)
        {
            mName = name;
            mModules = modules;
            StubFactory = stubFactory;
            var listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, 0);
            listener.Start();
            mListener = listener;
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(Ipc.PortFile(name)));
            File.WriteAllText(Ipc.PortFile(name), port);
            Dus.Dus.Trace1(name + " server of " + interfaceType.Name + " listens on port " + port, "IPC2", "", 0, "RegisterServerImpl");
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        client.NoDelay = true;
                        lock (mConnections)
                        {
                            mConnections.Add(new ConnectionHandler(client.GetStream(), null, mModules, null, this));
                        }
                    }
                }
                catch (Exception)
                {
                    // Stopped by UnregisterServerImpl.
                }
            }) { IsBackground = true }.Start();
        }

        public void UnregisterServerImpl()
        {
            mListener.Stop();
            File.Delete(Ipc.PortFile(mName));
            lock (mConnections)
            {
                foreach (ConnectionHandler connection in mConnections)
                {
                    connection.Disconnect();
                }
            }
        }

        internal void Forget(ConnectionHandler connection)
        {
            lock (mConnections)
            {
                mConnections.Remove(connection);
            }
        }

        public ConnectionHandler ConnectImpl(string name, string host, List<string> modules)
        {
            return new ConnectionHandler(Ipc.CreateDataConnection(name, host), null, modules, ProtocolChksum, null);
        }

        public void DisconnectImpl(ConnectionHandler connectionHandler)
        {
            connectionHandler.Disconnect();
        }
    }
}
