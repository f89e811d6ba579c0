/*
 * Tests the LICENSES IPC for IDummy end to end: each test instance registers itself as the
 * server's IDummy and as its brokers, clients connect over the local TCP transport, and Dummy
 * calls are counted in mCalls. RecordingBroker counts the proxies and stubs made and keeps the
 * server-side connection of the latest stub, so tests can look up stubs by id there; OldServerStub
 * takes the place of the connector stub to answer as an older server would. The tests cover
 * publishing and unpublishing, the version check on connect, calls, release by call or by
 * finalizer, disconnecting, marshalling and a fatal call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Ixvera.IFace.Licenses;
using Ixvera.Proglibs.Ipc2;
using Xunit;

// Each test registers the one LICENSES server of this machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

///<summary>Registers the LICENSES server with this test as its IDummy and its brokers, and unregisters it after the test.</summary>
public class LicensesServer : IDummy, IInterfaceBrokers, IDisposable
{
    /// <summary>
    /// Incremented on the server connection's read thread, hence Interlocked.
    /// </summary>
    protected int mCalls;
    protected readonly RecordingBroker mBroker = new RecordingBroker();

    public LicensesServer()
    {
        // This object is both the IDummy served and the brokers, so the stubs and proxies made
        // with these brokers come from mBroker.
        DummyConnector.RegisterServerUsingBrokers(this, this);
    }

    public InterfaceBroker Licenses => mBroker;

    public void Dummy()
    {
        Interlocked.Increment(ref mCalls);
    }

    public virtual void Dispose()
    {
        DummyConnector.UnregisterServer();
    }

    ///<summary>A call [stub id][module 0][method][int arguments], as a proxy sends it.</summary>
    protected static ByteStream Call(ConnectionHandler ch, int stubId, FunctionID method, params int[] arguments)
    {
        // 9 bytes fit the stub id, module byte and method id; the MemoryStream grows for any int
        // arguments.
        ByteStream call = ch.Allocate(9);
        call.Writer.Write(stubId);
        call.Writer.Write((byte)0);
        call.Writer.Write((int)method);
        Array.ForEach(arguments, call.Writer.Write);
        return call;
    }
}

public class RecordingBroker : InterfaceBroker
{
    public int Proxies;
    public int Stubs;
    public ConnectionHandler ServerConnection;
    public IStub OldServer;

    public override IProxy MakeDummyProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
        Proxies++;
        return base.MakeDummyProxy(id, ch, brokers);
    }

    public override IStub MakeDummyStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IDummy instance)
    {
        Stubs++;
        // Each stub made records its connection, so after a new connection this points at it;
        // there the first stub made is the connector stub 0.
        ServerConnection = ch;
        // Once OldServer is set, every stub asked for is that one object, the connector stub
        // included.
        return OldServer ?? base.MakeDummyStub(key, id, ch, brokers, instance);
    }
}

///<summary>A connector stub that answers DUMMY__CONNECT as a server of version 0.9.0 would.</summary>
public class OldServerStub : IStub
{
    public int Id => 0;
    public object Key => null;
    public bool LogCall(int methodId) => true;
    public void IncreaseReferenceCount() { }
    /// <summary>
    /// The count never reaches 0, so this stub is never dropped.
    /// </summary>
    public int DecreaseReferenceCount(int amount) => 1;

    public ByteStream Receive(ByteStream data, ConnectionHandler ch)
    {
        // 13 bytes: an int 1 where a connect reply puts the stub id, then "0.9.0" as [int 5][5
        // bytes].
        ByteStream reply = ch.Allocate(13);
        reply.Writer.Write(1);
        StringMarshaller.Encode(reply.Writer, "0.9.0", ch);
        return reply;
    }
}

public class IpcTests : LicensesServer
{
    [Fact]
    public void Serve_PublishesTheServerUntilUnregistered()
    {
        // The constructor's registration is undone so the server can be registered with the second
        // argument true, and the client then connects by host name.
        DummyConnector.UnregisterServer();
        DummyConnector.RegisterServer(this, true);
        IDummy proxy = DummyConnector.Connect("localhost");
        proxy.Dummy();
        DummyConnector.UnregisterServer();
        Assert.ThrowsAny<Exception>(() => proxy.Dummy());
        Assert.Throws<IOException>(() => DummyConnector.Connect());
        DummyConnector.RegisterServer(this);
        DummyConnector.Connect().Dummy();
        // One call through each registration.
        Assert.Equal(2, mCalls);
    }

    [Fact]
    public void Connect_ChecksTheServerVersion()
    {
        Assert.NotNull(DummyConnector.Connect());
        // From here the connector stub answers with version 0.9.0, while the client expects 1.0.0.
        mBroker.OldServer = new OldServerStub();
        var e = Assert.ThrowsAny<Exception>(() => DummyConnector.Connect());
        Assert.Contains("Server version differs from client version (0.9.0 != 1.0.0)", e.Message);
    }

    [Fact]
    public void Call_RunsDummyOnTheServersInstance()
    {
        IDummy proxy = DummyConnector.Connect();
        proxy.Dummy();
        proxy.Dummy();
        Assert.Equal(2, mCalls);
    }

    [Fact]
    public void Release_DropsTheServersStub_DirectlyOrByTheFinalizer()
    {
        IDummy proxy = DummyConnector.Connect();
        ConnectionHandler server = mBroker.ServerConnection;
        int stubId = ((IProxy)proxy).StubId;
        Assert.NotNull(server.GetStub(stubId));
        ((IProxy)proxy).ReleaseReferences();
        Assert.Null(server.GetStub(stubId));

        // ConnectAndDrop leaves its proxy unreachable; the collection and finalizers must release
        // it.
        ConnectAndDrop();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.NotSame(server, mBroker.ServerConnection);
        // Stub ids count from 1 on each connection, so the dropped proxy's stub had the same id on
        // the new connection; its absence shows the finalizer released it.
        Assert.Null(mBroker.ServerConnection.GetStub(stubId));
    }

    /// <summary>
    /// NoInlining keeps the proxy local to this frame, so no reference to it remains in the test
    /// method when the GC runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ConnectAndDrop()
    {
        DummyConnector.Connect().Dummy();
    }

    [Fact]
    public void Disconnect_ServerLetsGoOfTheConnection()
    {
        IDummy proxy = DummyConnector.Connect();
        ConnectionHandler server = mBroker.ServerConnection;
        DummyConnector.Disconnect(proxy);
        // The server notices the disconnect on its read thread, so SpinUntil waits up to five
        // seconds.
        Assert.True(SpinWait.SpinUntil(() => !server.IsConnected, 5000));
        // The server clears its stubs when the connection ends.
        Assert.Null(server.GetStub(((IProxy)proxy).StubId));
        Assert.ThrowsAny<Exception>(() => proxy.Dummy());
    }

    [Fact]
    public void Brokers_MakeTheProxiesAndStubs()
    {
        DummyConnector.ConnectUsingBrokers(this).Dummy();
        Assert.Equal(1, mBroker.Proxies);
        Assert.Equal(2, mBroker.Stubs); // the connector stub and the instance's stub
        Assert.Equal(1, mCalls);
    }

    [Fact]
    public void Marshal_DummyAsItsStubId_AndLicenseNameAsAnInt()
    {
        IDummy proxy = DummyConnector.Connect();
        ConnectionHandler server = mBroker.ServerConnection;
        ByteStream dummy = server.Allocate(DummyMarshaller.SizeOf(this));
        DummyMarshaller.Encode(dummy.Writer, this, server, this);
        // The proxy's connect already made a stub for this instance on that connection with id 1,
        // so encoding finds that stub, counts it again and writes 1.
        Assert.Equal(BitConverter.GetBytes(1), dummy.BaseStream.ToArray());
        dummy.BaseStream.Position = 0;
        // On the server side, decoding id 1 gives back the instance itself, not a proxy.
        Assert.Same(this, DummyMarshaller.Decode(dummy.Reader, server, this));

        ByteStream name = server.Allocate(LicenseNameMarshaller.SizeOf(LicenseName.EcoMode));
        LicenseNameMarshaller.Encode(name.Writer, LicenseName.EcoMode, server);
        // A LicenseName is sent as its int value.
        Assert.Equal(BitConverter.GetBytes(44), name.BaseStream.ToArray());
        name.BaseStream.Position = 0;
        Assert.Equal(LicenseName.EcoMode, LicenseNameMarshaller.Decode(name.Reader, server));
        // Keeps the proxy alive to the end, so its finalizer cannot release stub 1 mid-test.
        GC.KeepAlive(proxy);
    }

    [Fact]
    public void UnknownFunction_IsFatal_AndEndsOnlyThatConnection()
    {
        var traces = new StringWriter();
        TextWriter stderr = Console.Error;
        // Synchronized, since the server traces on its connection's read thread.
        Console.SetError(TextWriter.Synchronized(traces));
        try
        {
            // A bare client with no receiver sends an empty protocol checksum, which the server
            // accepts.
            var ch = new ConnectionHandler(Ipc.CreateDataConnection("LICENSES"), null, new List<string> { "licenses" });
            // The server traces the unsupported method and ends that connection, so the pending
            // Send throws because no reply will come.
            Assert.ThrowsAny<Exception>(() => ch.Send(Call(ch, 0, (FunctionID)99), true));
        }
        finally
        {
            Console.SetError(stderr);
        }
        Assert.Contains("Unsupported method: 99", traces.ToString());
        // Other connections still work after the fatal one.
        DummyConnector.Connect().Dummy();
        Assert.Equal(1, mCalls);
    }

    [Fact]
    public void SameInstanceSentTwice_IsOneStubCountedTwice()
    {
        var ch = new ConnectionHandler(Ipc.CreateDataConnection("LICENSES"), null, new List<string> { "licenses" });
        // On a raw connection, the connect reply starts with the stub id.
        int first = ch.Send(Call(ch, 0, FunctionID.DUMMY__CONNECT), true).Reader.ReadInt32();
        Assert.Equal(first, ch.Send(Call(ch, 0, FunctionID.DUMMY__CONNECT), true).Reader.ReadInt32());
        // Each DUMMY__REMOVE_REF with argument 1 takes one count: the first leaves the stub in
        // place, the second drops it.
        ch.Send(Call(ch, first, FunctionID.DUMMY__REMOVE_REF, 1), true);
        Assert.NotNull(mBroker.ServerConnection.GetStub(first));
        ch.Send(Call(ch, first, FunctionID.DUMMY__REMOVE_REF, 1), true);
        Assert.Null(mBroker.ServerConnection.GetStub(first));
    }
}
