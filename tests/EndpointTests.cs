/*
 * Runs LicensesBinaryEndpoint under a WebHost on a free loopback port and drives it through a
 * ClientWebSocket, while the base class keeps the LICENSES server registered and counts its Dummy
 * calls. Each browser message here is [byte 0][int call id][int stub id][byte module 0][int
 * method][int arguments], and replies come back as [byte 0][int call id][result]. The tests cover
 * the bridge to the server, how the endpoint counts the proxies the browser holds and releases
 * them when the socket ends, calls pushed by the server, closing on a lost server or an oversized
 * message, and the static finders that step over marshalled values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Ixvera.IFace.Licenses;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using Xunit;

///<summary>LicensesBinaryEndpoint on the stand-in web host, bridging a ClientWebSocket to this test's LICENSES server.</summary>
public class EndpointTests : LicensesServer, IModuleEndpoint
{
    private readonly string mPrefix;
    private readonly WebHost mHost;
    private readonly ClientWebSocket mSocket = new ClientWebSocket();

    public EndpointTests()
    {
        // Port 0 lets the system choose a free port, which is read and released so the WebHost can
        // listen on it; the base constructor has already registered the LICENSES server by the
        // time this runs.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        mPrefix = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/licenses/";
        listener.Stop();
        mHost = new WebHost(mPrefix, () => new LicensesBinaryEndpoint());
    }

    public override void Dispose()
    {
        mHost.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Every module name maps to 0, matching the module byte the tests write, so this object can be
    /// passed wherever the proxy helpers take a module endpoint.
    /// </summary>
    public int GetModuleId(string moduleName) => 0;

    private async Task Send(int callId, int stubId, MethodId method, params int[] arguments)
    {
        // The socket connects lazily on the first send; replacing http with ws keeps the same
        // host, port and path.
        if (mSocket.State == WebSocketState.None)
        {
            await mSocket.ConnectAsync(new Uri(mPrefix.Replace("http", "ws")), CancellationToken.None);
        }
        var message = new MemoryStream();
        var writer = new BinaryWriter(message);
        // A leading 0, then the call id that the reply echoes; replies start with 0 too, while
        // calls pushed from the server start with 1, as Push_ServerCallReachesTheBrowserAsIncoming
        // checks.
        writer.Write((byte)0);
        writer.Write(callId);
        writer.Write(stubId);
        writer.Write((byte)0);
        writer.Write((int)method);
        // BinaryWriter writes each argument as a 4-byte little-endian int.
        Array.ForEach(arguments, writer.Write);
        await mSocket.SendAsync(message.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
    }

    private async Task<byte[]> Receive()
    {
        var buffer = new byte[4096];
        // The token cancels the wait after five seconds, so a missing reply fails the test instead
        // of hanging it; 4096 bytes covers every reply here, and EndOfMessage confirms none
        // arrived split.
        WebSocketReceiveResult result = await mSocket.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
        Assert.True(result.EndOfMessage);
        return buffer[..result.Count];
    }

    ///<summary>Sends DUMMY__CONNECT and returns the stub id of the reply.</summary>
    private async Task<int> Connect(int callId)
    {
        await Send(callId, 0, MethodId.DUMMY__CONNECT);
        // Offset 5 skips the leading byte and the echoed call id, leaving the stub id of the
        // server object.
        return BitConverter.ToInt32(await Receive(), 5);
    }

    [Fact]
    public async Task Refuse_PlainRequestGets400()
    {
        HttpResponseMessage response = await new HttpClient().GetAsync(mPrefix);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task Bridge_SendsCallsToTheServer_AndRepliesWithTheCallId()
    {
        await Send(7, 0, MethodId.DUMMY__CONNECT);
        byte[] reply = await Receive();
        // Call id 7 returns as bytes 7,0,0,0 after the 0 byte; then come the stub id at offset 5
        // and the version string as [int 5][5 UTF-8 bytes] from offset 9.
        Assert.Equal(new byte[] { 0, 7, 0, 0, 0 }, reply[..5]);
        int stubId = BitConverter.ToInt32(reply, 5);
        Assert.Equal(5, BitConverter.ToInt32(reply, 9));
        Assert.Equal("1.0.0", System.Text.Encoding.UTF8.GetString(reply, 13, 5));

        await Send(8, stubId, MethodId.DUMMY_DUMMY);
        // Dummy returns nothing, so the reply is only the five-byte header.
        Assert.Equal(new byte[] { 0, 8, 0, 0, 0 }, await Receive());
        Assert.Equal(1, mCalls);
    }

    [Fact]
    public async Task TrackProxies_ClosingTheSocketReleasesWhatTheBrowserStillHolds()
    {
        int stubId = await Connect(1);
        // Both connects reach the same server instance, so they name one stub whose count is then
        // 2.
        Assert.Equal(stubId, await Connect(2));
        IStub stub = mBroker.ServerConnection.GetStub(stubId);
        await Send(3, stubId, MethodId.DUMMY__REMOVE_REF, 1);
        await Receive();
        // DecreaseReferenceCount(0) reads the count without changing it: 2 connects minus 1
        // removed leaves 1.
        Assert.Equal(1, stub.DecreaseReferenceCount(0));

        await mSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        // Closing must release the one count the browser still holds and end the endpoint's server
        // connection; this happens on other threads, so SpinUntil polls for up to five seconds.
        Assert.True(SpinWait.SpinUntil(() => stub.DecreaseReferenceCount(0) == 0 && !mBroker.ServerConnection.IsConnected, 5000));
    }

    [Fact]
    public async Task TrackProxies_DroppingTheSocketWithoutCloseReleasesItAll()
    {
        int stubId = await Connect(1);
        IStub stub = mBroker.ServerConnection.GetStub(stubId);
        // Abort ends the socket without a close handshake, and the endpoint must still release the
        // count.
        mSocket.Abort();
        Assert.True(SpinWait.SpinUntil(() => stub.DecreaseReferenceCount(0) == 0 && !mBroker.ServerConnection.IsConnected, 5000));
    }

    [Fact]
    public void TrackProxies_StoreAndRemoveKeepTheCount()
    {
        var proxies = new Dictionary<int, List<int>>();
        // A reply [byte 0][int call id 7][int 9] whose result, from offset 5, is stub id 9.
        var reply = new ArraySegment<byte>(new byte[] { 0, 7, 0, 0, 0, 9, 0, 0, 0 });
        LicensesBinaryEndpoint.StoreProxyIfNeeded((int)MethodId.DUMMY__CONNECT, reply, proxies, this);
        LicensesBinaryEndpoint.StoreProxyIfNeeded((int)MethodId.DUMMY__CONNECT, reply, proxies, this);
        LicensesBinaryEndpoint.StoreProxyIfNeeded((int)MethodId.DUMMY_DUMMY, reply, proxies, this);
        // The two DUMMY__CONNECT replies bring the first element to 2; the DUMMY_DUMMY reply
        // leaves the entry as it was.
        Assert.Equal(new List<int> { 2, 0, 1 }, proxies[9]);

        // [byte 0][int call id 3][int stub id 9][byte module 0][int method][int 1]; each
        // DUMMY__REMOVE_REF with this message takes one from the count.
        byte[] release = { 0, 3, 0, 0, 0, 9, 0, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
        // Any method other than DUMMY__REMOVE_REF leaves the count at 2.
        LicensesBinaryEndpoint.RemoveProxyIfNeeded(9, (int)MethodId.DUMMY_DUMMY, release, proxies);
        LicensesBinaryEndpoint.RemoveProxyIfNeeded(9, (int)MethodId.DUMMY__REMOVE_REF, release, proxies);
        Assert.Equal(1, proxies[9][0]);
        LicensesBinaryEndpoint.RemoveProxyIfNeeded(9, (int)MethodId.DUMMY__REMOVE_REF, release, proxies);
        // When the count reaches 0 the entry leaves the dictionary rather than staying at 0.
        Assert.Empty(proxies);
    }

    [Fact]
    public async Task Push_ServerCallReachesTheBrowserAsIncoming()
    {
        await Connect(1);
        ConnectionHandler server = mBroker.ServerConnection;
        // Send waits for a reply, yet the test never answers over the socket, so the empty reply
        // comes from the endpoint itself.
        ByteStream reply = server.Send(Call(server, 3, FunctionID.DUMMY_DUMMY), true);
        Assert.Equal(0, reply.BaseStream.Length);
        // The browser gets a 1 where replies carry 0, four zero bytes, then the call to stub 3 as
        // the server wrote it.
        Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 3, 0, 0, 0, 0, 2, 0, 0, 0 }, await Receive());
    }

    [Fact]
    public async Task ServerGone_ClosesTheSocket()
    {
        await Connect(1);
        // With the server gone, the endpoint is expected to close the socket, which the next
        // receive reports as a Close message.
        DummyConnector.UnregisterServer();
        var buffer = new byte[16];
        WebSocketReceiveResult result = await mSocket.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
        Assert.Equal(WebSocketMessageType.Close, result.MessageType);
    }

    [Fact]
    public async Task TooBig_ClosesWithMessageTooBig()
    {
        await Connect(1);
        // A 2 MiB message must be refused with close status MessageTooBig rather than forwarded.
        await mSocket.SendAsync(new byte[2 * 1048576], WebSocketMessageType.Binary, true, CancellationToken.None);
        WebSocketReceiveResult result = await mSocket.ReceiveAsync(new byte[16], new CancellationTokenSource(5000).Token);
        Assert.Equal(WebSocketCloseStatus.MessageTooBig, result.CloseStatus);
    }

    [Fact]
    public void SkipValues_EachFinderStepsOverOneValue()
    {
        var data = new MemoryStream();
        var writer = new BinaryWriter(data);
        // Values in the finders' order: bool 1 byte, byte 1, int 4, long 8, double 8, a string as
        // [int 3][3 bytes], a LicenseName as an int, and a Dummy as its stub id 9.
        writer.Write(true);
        writer.Write((byte)1);
        writer.Write(1);
        writer.Write(1L);
        writer.Write(1.0);
        writer.Write(3);
        writer.Write(new byte[] { 97, 98, 99 });
        writer.Write((int)LicenseName.EcoMode);
        writer.Write(9);
        var buffer = new ArraySegment<byte>(data.ToArray());
        var proxies = new Dictionary<int, List<int>>();
        int offset = 0;
        var steps = new List<int>();
        foreach (var finder in new Action<ArraySegment<byte>>[]
        {
            b => BoolProxyFinder.FindProxies(b, ref offset, proxies, this),
            b => ByteProxyFinder.FindProxies(b, ref offset, proxies, this),
            b => IntProxyFinder.FindProxies(b, ref offset, proxies, this),
            b => LongProxyFinder.FindProxies(b, ref offset, proxies, this),
            b => DoubleProxyFinder.FindProxies(b, ref offset, proxies, this),
            b => StringProxyFinder.FindProxies(b, ref offset, proxies, this),
            b => LicenseNameProxyFinder.FindProxies(b, ref offset, proxies, this),
            b => DummyProxyFinder.FindProxies(b, ref offset, proxies, this),
        })
        {
            finder(buffer);
            steps.Add(offset);
        }
        // Running offsets: 1, 1+1=2, 2+4=6, 6+8=14, 14+8=22, 22+4+3=29, 29+4=33, 33+4=37.
        Assert.Equal(new List<int> { 1, 2, 6, 14, 22, 29, 33, 37 }, steps);
        // Only the Dummy finder records anything: stub 9 with a first element of 1.
        Assert.Equal(new List<int> { 1, 0, 1 }, proxies[9]);
    }

    [Fact]
    public void StartUp_FirstEndpointInitialisesDusAndTheNativeHandler()
    {
        // Constructing an endpoint names the process for Dus, so the later trace starts with that
        // name in brackets.
        new LicensesBinaryEndpoint();
        var traces = new StringWriter();
        TextWriter stderr = Console.Error;
        // Traces go to standard error, which is swapped for a StringWriter around one trace and
        // then restored.
        Console.SetError(traces);
        Dus.Trace1("after start-up", "DUS", "", 0, "test");
        Console.SetError(stderr);
        Assert.StartsWith("[W3WP_LicensesEndpoint]", traces.ToString());
    }
}
