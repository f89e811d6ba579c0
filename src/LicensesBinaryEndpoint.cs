/*
 * Bridges one WebSocket client to the LICENSES IPC data connection. HandleWebSocket reads whole
 * binary frames. Each frame tagged with direction 0 loses its five-byte direction-and-call-id
 * header and is sent over the connection, and the reply comes back under the same header. Calls
 * that arrive from the IPC side through Receive are queued with direction 1 and a running id. A
 * single sender task drains the queue onto the socket. Proxy ids returned by connect calls are
 * reference-counted in a table, and whatever is left is released over IPC when the socket closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.WebSockets;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Licenses
{
  public class LicensesBinaryEndpoint : IHttpHandler, IReceiver, IModuleEndpoint
  {
    /// <summary>
    /// Set by OnOpen and cleared by whichever of OnClose or Disconnected runs first, so the queue
    /// is shut down only once; while false, frames and IPC calls are dropped.
    /// </summary>
    private bool mConnected;
    /// <summary>
    /// Id placed after the INCOMING tag on calls forwarded from the IPC side, counting up from 0.
    /// </summary>
    private int mNextCallId;
    /// <summary>
    /// Direction byte for client-initiated calls and for the replies to them.
    /// </summary>
    private static byte OUTGOING = 0;
    private static byte INCOMING = 1;
    /// <summary>
    /// Becomes 1 on the first unhandled exception, so that only the first one is reported by either
    /// handler.
    /// </summary>
    private static int unhandledExceptionCount = 0;
    private static object initLock = new object();
    /// <summary>
    /// Guards one-time tracing and handler setup per AppDomain; it is checked once before the lock
    /// and again inside it.
    /// </summary>
    private static bool isDusInit = false;
    private ConnectionHandler mConnection;
    private WebSocket mSocket;
    private Task mSender;

    [DllImport("Ipc2.ConnectionNativeDebugHandler.dll", CallingConvention=CallingConvention.Cdecl, EntryPoint="setNativeDebugHandler")]
    private static extern void setNativeDebugHandler();

    /// <summary>
    /// Module names indexed by module id. "licenses" is added first in OnOpen and so gets id 0,
    /// which the moduleId != 0 checks rely on.
    /// </summary>
    private List<string> mUsedModules = new List<string>();

    /// <summary>
    /// Maps a proxy id to [reference count, module id, remove-ref method id], with an optional
    /// fourth destruct method id that DestructAll uses.
    /// </summary>
    private Dictionary<int, List<int>> mProxies = new Dictionary<int, List<int>>();

    /// <summary>
    /// All socket writes go through this queue, so only the sender task calls SendAsync and sends
    /// never overlap.
    /// </summary>
    private BlockingCollection<ArraySegment<byte>> mSendQueue = new BlockingCollection<ArraySegment<byte>>();

    public LicensesBinaryEndpoint()
    {
      // Only the first instance initializes; the early return at the end still leaves the lock.
      if (!isDusInit)
      {
        lock (initLock)
        {
          if (!isDusInit)
          {
            isDusInit = true;
            Dus.Init("W3WP_LicensesEndpoint");
            this.SetExceptionHandling();
            LicensesBinaryEndpoint.setNativeDebugHandler();
            Dus.Trace1("Current working directory = " + Environment.CurrentDirectory, "DUS");
            return;
          }
          // Reached when another thread finished initialization between the two checks.
          Dus.Trace1("Already initialized", "DUS");
        }
      }
    }

    private void SetExceptionHandling()
    {
      Dus.Trace1("", "DUS");
      // The handlers are attached to the first instance, and that instance stays referenced by
      // these static events.
      AppDomain.CurrentDomain.UnhandledException += this.CurrentDomain_UnhandledException;
      TaskScheduler.UnobservedTaskException += this.TaskScheduler_UnobservedTaskException;
    }

    [SecurityCritical]
    [HandleProcessCorruptedStateExceptions]
    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      // Exchange returns the previous value, so only a caller that sees 0 reports.
      if (Interlocked.Exchange(ref unhandledExceptionCount, 1) != 0)
        return;
      Exception exceptionObject = e.ExceptionObject as Exception;
      Dus.Trace1(string.Format("Unhandled domain exception:{0}", exceptionObject.Message), "DUS");
      Dus.UnhandledException(sender, exceptionObject, "DUS");
    }

    [SecurityCritical]
    [HandleProcessCorruptedStateExceptions]
    private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
      if (Interlocked.Exchange(ref unhandledExceptionCount, 1) != 0)
        return;
      Dus.Trace1(string.Format("Unobserved task exception:{0}", e.Exception.Message), "DUS");
      Dus.UnhandledException(sender, e.Exception, "DUS");
    }

    public int GetModuleId(string moduleName)
    {
      // List.IndexOf gives -1 for a name that isn't registered.
      return this.mUsedModules.IndexOf(moduleName);
    }

    public void ProcessRequest(HttpContext context)
    {
      if (context.IsWebSocketRequest)
        context.AcceptWebSocketRequest(this.HandleWebSocket);
      else
        context.Response.StatusCode = 400;
    }

    private void OnOpen()
    {
      // The module list is filled before the ConnectionHandler that receives it is built.
      this.mUsedModules.Add("licenses");
      this.mConnection = new ConnectionHandler(Ipc.CreateDataConnection("LICENSES"), this, this.mUsedModules);
      this.mSender = Task.Factory.StartNew(() =>
      {
        // Take blocks until a reply arrives. Once CompleteAdding has run and the queue is empty,
        // Take throws InvalidOperationException, IsCompleted is true, and the loop ends.
        while (!this.mSendQueue.IsCompleted)
        {
          try
          {
            // Waiting on each send keeps frames in queue order.
            this.mSocket.SendAsync(this.mSendQueue.Take(), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
          }
          catch (InvalidOperationException)
          {
          }
        }
      });
      // Set only after the sender task exists, so Receive cannot enqueue before the queue is
      // drained.
      this.mConnected = true;
    }

    private ArraySegment<byte> PrependDirectionAndId(byte direction, int id, ByteStream message)
    {
      // Layout is [direction][4-byte id][payload]; a 10-byte payload gives a 15-byte array.
      byte[] array = new byte[5 + message.BaseStream.Length];
      array[0] = direction;
      Buffer.BlockCopy(BitConverter.GetBytes(id), 0, array, 1, 4);
      message.Reader.Read(array, 5, (int) message.BaseStream.Length);
      return new ArraySegment<byte>(array);
    }

    private async Task OnClose()
    {
      // The guard makes a second call a no-op, since HandleWebSocket can call this after a close
      // frame and again after its loop.
      if (!this.mConnected)
        return;
      try
      {
        this.mConnected = false;
        // The queue is completed and the sender awaited before closing, so queued replies are
        // flushed first.
        this.mSendQueue.CompleteAdding();
        this.mSender.Wait();
        await this.mSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
      }
      catch (Exception ex)
      {
        Dus.NonFatalException(ex, "DUS");
      }
      finally
      {
        // In finally, so proxies are released and the IPC link dropped even when closing the
        // socket fails.
        this.DestructAll();
        this.mConnection.Disconnect();
      }
    }

    private void DestructAll()
    {
      foreach (KeyValuePair<int, List<int>> proxy in this.mProxies)
      {
        // A fourth entry means the proxy also needs a 9-byte destruct call: proxy id (4), module
        // id (1), method id (4).
        if (proxy.Value.Count == 4)
        {
          ByteStream destructCall = this.mConnection.Allocate(9);
          destructCall.Writer.Write(proxy.Key);
          destructCall.Writer.Write((byte) proxy.Value[1]);
          destructCall.Writer.Write(proxy.Value[3]);
          this.mConnection.Free(this.mConnection.Send(destructCall, true));
        }
        // The 13-byte remove-ref call is proxy id, module, method and the remaining count
        // (4+1+4+4), so it drops all outstanding references at once.
        ByteStream removeRefCall = this.mConnection.Allocate(13);
        removeRefCall.Writer.Write(proxy.Key);
        removeRefCall.Writer.Write((byte) proxy.Value[1]);
        removeRefCall.Writer.Write(proxy.Value[2]);
        removeRefCall.Writer.Write(proxy.Value[0]);
        this.mConnection.Free(this.mConnection.Send(removeRefCall, true));
      }
      this.mProxies.Clear();
    }

    private void RemoveProxyIfNeeded(int proxyId, byte moduleId, int methodId, byte[] message)
    {
      // Only module 0 ("licenses") proxies are tracked.
      if (moduleId != 0)
        return;
      LicensesBinaryEndpoint.RemoveProxyIfNeeded(proxyId, methodId, message, this.mProxies);
    }

    public static void RemoveProxyIfNeeded(int proxyId, int methodId, byte[] message, Dictionary<int, List<int>> proxies)
    {
      if ((MethodId) methodId != MethodId.DUMMY__REMOVE_REF)
        return;
      // In the client frame, arguments start at byte 14: a 5-byte header, proxy id at 5, module at
      // 9, method at 10. The first argument is the count to drop.
      int amount = BitConverter.ToInt32(message, 14);
      proxies[proxyId][0] -= amount;
      // The entry goes only at exactly zero; for example, 3 minus 2 keeps it at 1, and a further 1
      // removes it.
      if (proxies[proxyId][0] != 0)
        return;
      proxies.Remove(proxyId);
    }

    private void StoreProxyIfNeeded(byte moduleId, int methodId, ArraySegment<byte> buffer)
    {
      if (moduleId != 0)
        return;
      LicensesBinaryEndpoint.StoreProxyIfNeeded(methodId, buffer, this.mProxies, this);
    }

    public static void StoreProxyIfNeeded(int methodId, ArraySegment<byte> buffer, Dictionary<int, List<int>> proxies, IModuleEndpoint endpoint)
    {
      // In a reply, the proxy id sits right after the 5-byte direction-and-id header.
      int offset = 5;
      if ((MethodId) methodId != MethodId.DUMMY__CONNECT)
        return;
      DummyProxyFinder.FindProxies(buffer, ref offset, proxies, endpoint);
    }

    private async Task HandleWebSocket(WebSocketContext wsContext)
    {
      // A 1 MiB buffer caps the size of a whole frame, fragments included.
      byte[] receiveBuffer = new byte[1048576];
      this.mSocket = wsContext.WebSocket;
      this.OnOpen();
      try
      {
        while (this.mSocket.State == WebSocketState.Open)
        {
          WebSocketReceiveResult webSocketReceiveResult = await this.mSocket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), CancellationToken.None);
          if (webSocketReceiveResult.MessageType == WebSocketMessageType.Close)
          {
            await this.OnClose();
          }
          else
          {
            int count = webSocketReceiveResult.Count;
            while (!webSocketReceiveResult.EndOfMessage)
            {
              // A full buffer with EndOfMessage still false means no room is left; the socket
              // closes with MessageTooBig.
              if (count >= receiveBuffer.Length)
              {
                await this.mSocket.CloseAsync(WebSocketCloseStatus.MessageTooBig, string.Format("Maximum message size: {0} bytes.", receiveBuffer.Length), CancellationToken.None);
                return;
              }
              webSocketReceiveResult = await this.mSocket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer, count, receiveBuffer.Length - count), CancellationToken.None);
              count += webSocketReceiveResult.Count;
            }
            byte[] buffer = new byte[count];
            Buffer.BlockCopy(receiveBuffer, 0, buffer, 0, count);
            // Frames with any other direction byte, or those arriving while disconnected, are
            // dropped.
            if (this.mConnected && buffer[0] == LicensesBinaryEndpoint.OUTGOING)
            {
              int id = BitConverter.ToInt32(buffer, 1);
              int length = buffer.Length - 5;
              ByteStream byteStream = this.mConnection.Allocate(length);
              byteStream.Writer.Write(buffer, 5, length);
              int proxyId = BitConverter.ToInt32(buffer, 5);
              byte moduleId = buffer[9];
              int methodId = BitConverter.ToInt32(buffer, 10);
              // The IPC call runs synchronously, and the reply is sent back under the client's
              // call id so the client can match it.
              ByteStream message = this.mConnection.Send(byteStream, true);
              ArraySegment<byte> reply = this.PrependDirectionAndId(LicensesBinaryEndpoint.OUTGOING, id, message);
              this.mConnection.Free(message);
              // The table is updated only after the call has gone through. Remove-ref is read from
              // the request and connect from the reply.
              this.RemoveProxyIfNeeded(proxyId, moduleId, methodId, buffer);
              this.StoreProxyIfNeeded(moduleId, methodId, reply);
              this.mSendQueue.Add(reply);
            }
          }
        }
      }
      catch (WebSocketException)
      {
      }
      await this.OnClose();
    }

    public string GetProtocolChksum()
    {
      return "";
    }

    public bool LogCall(ByteStream data, ConnectionHandler connectionHandler)
    {
      return true;
    }

    public ByteStream Receive(ByteStream data, ConnectionHandler connectionHandler)
    {
      if (this.mConnected)
      {
        // Each forwarded IPC call is copied into its own frame before the stream is freed.
        this.mSendQueue.Add(this.PrependDirectionAndId(LicensesBinaryEndpoint.INCOMING, this.mNextCallId == int.MaxValue ? 0 : this.mNextCallId++, data));
      }
      this.mConnection.Free(data);
      // The IPC caller gets an empty reply; any results reach the client only through the socket.
      return this.mConnection.Allocate(0);
    }

    public void Disconnected(ConnectionHandler connectionHandler)
    {
      // The IPC side ended, so only the queue and socket are shut down; proxies are left for
      // OnClose to handle.
      if (!this.mConnected)
        return;
      this.mConnected = false;
      this.mSendQueue.CompleteAdding();
      this.mSender.Wait();
      try
      {
        this.mSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
      }
      catch (Exception ex)
      {
        Dus.NonFatalException(ex, "DUS");
      }
    }

    public bool IsReusable
    {
      get
      {
        // false makes ASP.NET build a new handler per request, so every socket gets its own queue,
        // proxy table and module list.
        return false;
      }
    }
  }
}
