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
    private bool mConnected;
    private int mNextCallId;
    private static byte OUTGOING = 0;
    private static byte INCOMING = 1;
    private static int unhandledExceptionCount = 0;
    private static object initLock = new object();
    private static bool isDusInit = false;
    private ConnectionHandler mConnection;
    private WebSocket mSocket;
    private Task mSender;

    [DllImport("Ipc2.ConnectionNativeDebugHandler.dll", CallingConvention=CallingConvention.Cdecl, EntryPoint="setNativeDebugHandler")]
    private static extern void setNativeDebugHandler();

    private List<string> mUsedModules = new List<string>();

    private Dictionary<int, List<int>> mProxies = new Dictionary<int, List<int>>();

    private BlockingCollection<ArraySegment<byte>> mSendQueue = new BlockingCollection<ArraySegment<byte>>();

    public LicensesBinaryEndpoint()
    {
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
            Dus.Trace1("Current working directory = " + Environment.CurrentDirectory, "DUS", "C:\\agent01\\_work\\5\\b\\Release_x64\\interfaces\\InterMediates\\licenses.ifcodegen\\generated\\ts3\\licenses\\ts3\\cs\\src\\LicensesBinaryEndpoint.cs", 55, ".ctor");
            return;
          }
          Dus.Trace1("Already initialized", "DUS", "C:\\agent01\\_work\\5\\b\\Release_x64\\interfaces\\InterMediates\\licenses.ifcodegen\\generated\\ts3\\licenses\\ts3\\cs\\src\\LicensesBinaryEndpoint.cs", 59, ".ctor");
        }
      }
    }

    private void SetExceptionHandling()
    {
      Dus.Trace1("", "DUS", "C:\\agent01\\_work\\5\\b\\Release_x64\\interfaces\\InterMediates\\licenses.ifcodegen\\generated\\ts3\\licenses\\ts3\\cs\\src\\LicensesBinaryEndpoint.cs", 82, "SetExceptionHandling");
      AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(this.CurrentDomain_UnhandledException);
      TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>(this.TaskScheduler_UnobservedTaskException);
    }

    [SecurityCritical]
    [HandleProcessCorruptedStateExceptions]
    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      if (Interlocked.Exchange(ref unhandledExceptionCount, 1) != 0)
        return;
      Exception exceptionObject = e.ExceptionObject as Exception;
      Dus.Trace1(string.Format("Unhandled domain exception:{0}", (object) exceptionObject.Message), "DUS", "C:\\agent01\\_work\\5\\b\\Release_x64\\interfaces\\InterMediates\\licenses.ifcodegen\\generated\\ts3\\licenses\\ts3\\cs\\src\\LicensesBinaryEndpoint.cs", 100, "CurrentDomain_UnhandledException");
      Dus.UnhandledException(sender, exceptionObject, "DUS", "C:\\agent01\\_work\\5\\b\\Release_x64\\interfaces\\InterMediates\\licenses.ifcodegen\\generated\\ts3\\licenses\\ts3\\cs\\src\\LicensesBinaryEndpoint.cs", 101, "CurrentDomain_UnhandledException");
    }

    [SecurityCritical]
    [HandleProcessCorruptedStateExceptions]
    private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
      if (Interlocked.Exchange(ref unhandledExceptionCount, 1) != 0)
        return;
      AggregateException exception = e.Exception;
      Dus.Trace1(string.Format("Unobserved task exception:{0}", (object) exception.Message), "DUS", "C:\\agent01\\_work\\5\\b\\Release_x64\\interfaces\\InterMediates\\licenses.ifcodegen\\generated\\ts3\\licenses\\ts3\\cs\\src\\LicensesBinaryEndpoint.cs", 112, "TaskScheduler_UnobservedTaskException");
      Dus.UnhandledException(sender, (Exception) e.Exception, "DUS", "C:\\agent01\\_work\\5\\b\\Release_x64\\interfaces\\InterMediates\\licenses.ifcodegen\\generated\\ts3\\licenses\\ts3\\cs\\src\\LicensesBinaryEndpoint.cs", 113, "TaskScheduler_UnobservedTaskException");
    }

    public int GetModuleId(string moduleName)
    {
      return this.mUsedModules.IndexOf(moduleName);
    }

    public void ProcessRequest(HttpContext context)
    {
      if (context.IsWebSocketRequest)
        context.AcceptWebSocketRequest(new Func<AspNetWebSocketContext, Task>(this.HandleWebSocket));
      else
        context.Response.StatusCode = 400;
    }

    private void OnOpen()
    {
      this.mUsedModules.Add("licenses");
      this.mConnection = new ConnectionHandler(Ipc.CreateDataConnection("LICENSES"), (IReceiver) this, this.mUsedModules);
      this.mSender = Task.Factory.StartNew((Action) (() =>
      {
        while (!this.mSendQueue.IsCompleted)
        {
          try
          {
            this.mSocket.SendAsync(this.mSendQueue.Take(), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
          }
          catch (InvalidOperationException)
          {
          }
        }
      }));
      this.mConnected = true;
    }

    private ArraySegment<byte> PrependDirectionAndId(byte direction, int id, ByteStream message)
    {
      byte[] array = new byte[5 + message.BaseStream.Length];
      array[0] = direction;
      Buffer.BlockCopy((Array) BitConverter.GetBytes(id), 0, (Array) array, 1, 4);
      message.Reader.Read(array, 5, (int) message.BaseStream.Length);
      return new ArraySegment<byte>(array);
    }

    private async Task OnClose()
    {
      if (!this.mConnected)
        return;
      try
      {
        this.mConnected = false;
        this.mSendQueue.CompleteAdding();
        this.mSender.Wait();
        await this.mSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
      }
      catch (Exception ex)
      {
        Dus.NonFatalException(ex, "DUS", "C:\\agent01\\_work\\5\\b\\Release_x64\\interfaces\\InterMediates\\licenses.ifcodegen\\generated\\ts3\\licenses\\ts3\\cs\\src\\LicensesBinaryEndpoint.cs", 182, "OnClose");
      }
      finally
      {
        this.DestructAll();
        this.mConnection.Disconnect();
      }
    }

    private void DestructAll()
    {
      foreach (KeyValuePair<int, List<int>> mProxy in this.mProxies)
      {
        if (mProxy.Value.Count == 4)
        {
          ByteStream byteStream = this.mConnection.Allocate(9);
          byteStream.Writer.Write(mProxy.Key);
          byteStream.Writer.Write((byte) mProxy.Value[1]);
          byteStream.Writer.Write(mProxy.Value[3]);
          this.mConnection.Free(this.mConnection.Send(byteStream, true));
        }
        ByteStream byteStream1 = this.mConnection.Allocate(13);
        byteStream1.Writer.Write(mProxy.Key);
        byteStream1.Writer.Write((byte) mProxy.Value[1]);
        byteStream1.Writer.Write(mProxy.Value[2]);
        byteStream1.Writer.Write(mProxy.Value[0]);
        this.mConnection.Free(this.mConnection.Send(byteStream1, true));
      }
      this.mProxies.Clear();
    }

    private void RemoveProxyIfNeeded(int proxyId, byte moduleId, int methodId, byte[] message)
    {
      if (moduleId != (byte) 0)
        return;
      LicensesBinaryEndpoint.RemoveProxyIfNeeded(proxyId, methodId, message, this.mProxies);
    }

    public static void RemoveProxyIfNeeded(int proxyId, int methodId, byte[] message, Dictionary<int, List<int>> proxies)
    {
      if ((MethodId) methodId != MethodId.DUMMY__REMOVE_REF)
        return;
      int int32 = BitConverter.ToInt32(message, 14);
      proxies[proxyId][0] -= int32;
      if (proxies[proxyId][0] != 0)
        return;
      proxies.Remove(proxyId);
    }

    private void StoreProxyIfNeeded(byte moduleId, int methodId, ArraySegment<byte> buffer)
    {
      if (moduleId != (byte) 0)
        return;
      LicensesBinaryEndpoint.StoreProxyIfNeeded(methodId, buffer, this.mProxies, (IModuleEndpoint) this);
    }

    public static void StoreProxyIfNeeded(int methodId, ArraySegment<byte> buffer, Dictionary<int, List<int>> proxies, IModuleEndpoint endpoint)
    {
      int offset = 5;
      if ((MethodId) methodId != MethodId.DUMMY__CONNECT)
        return;
      DummyProxyFinder.FindProxies(buffer, ref offset, proxies, endpoint);
    }

    private async Task HandleWebSocket(WebSocketContext wsContext)
    {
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
            int num = webSocketReceiveResult.Count;
            while (!webSocketReceiveResult.EndOfMessage)
            {
              if (num >= 1048576)
              {
                string closeStatusDescription = string.Format("Maximum message size: {0} bytes.", (object) 1048576);
                await this.mSocket.CloseAsync(WebSocketCloseStatus.MessageTooBig, closeStatusDescription, CancellationToken.None);
                return;
              }
              webSocketReceiveResult = await this.mSocket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer, num, 1048576 - num), CancellationToken.None);
              num += webSocketReceiveResult.Count;
            }
            byte[] buffer = new byte[num];
            Buffer.BlockCopy((Array) receiveBuffer, 0, (Array) buffer, 0, num);
            if (this.mConnected && buffer[0] == LicensesBinaryEndpoint.OUTGOING)
            {
              int id = BitConverter.ToInt32(buffer, 1);
              int length = buffer.Length - 5;
              ByteStream byteStream = this.mConnection.Allocate(length);
              byteStream.Writer.Write(buffer, 5, length);
              int proxyId = BitConverter.ToInt32(buffer, 5);
              byte moduleId = buffer[9];
              int methodId = BitConverter.ToInt32(buffer, 10);
              ByteStream message = this.mConnection.Send(byteStream, true);
              ArraySegment<byte> buffer1 = this.PrependDirectionAndId(LicensesBinaryEndpoint.OUTGOING, id, message);
              this.mConnection.Free(message);
              this.RemoveProxyIfNeeded(proxyId, moduleId, methodId, buffer);
              this.StoreProxyIfNeeded(moduleId, methodId, buffer1);
              this.mSendQueue.Add(buffer1);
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
        this.mSendQueue.Add(this.PrependDirectionAndId(LicensesBinaryEndpoint.INCOMING, this.mNextCallId == int.MaxValue ? 0 : this.mNextCallId++, data));
      }
      this.mConnection.Free(data);
      return this.mConnection.Allocate(0);
    }

    public void Disconnected(ConnectionHandler connectionHandler)
    {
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
        Dus.NonFatalException(ex, "DUS", "C:\\agent01\\_work\\5\\b\\Release_x64\\interfaces\\InterMediates\\licenses.ifcodegen\\generated\\ts3\\licenses\\ts3\\cs\\src\\LicensesBinaryEndpoint.cs", 370, "Disconnected");
      }
    }

    public bool IsReusable
    {
      get
      {
        return false;
      }
    }
  }
}
