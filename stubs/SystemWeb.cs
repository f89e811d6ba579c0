// Stand-in for the System.Web types that LicensesBinaryEndpoint uses: .NET 10 has no System.Web,
// and Mono's lacks HttpContext.IsWebSocketRequest, AcceptWebSocketRequest and AspNetWebSocketContext.
// These types sit over System.Net.HttpListener; WebHost serves them, as IIS would.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.WebSockets;

namespace System.Web
{
    public interface IHttpHandler
    {
        bool IsReusable { get; }
        void ProcessRequest(HttpContext context);
    }

    /// <summary>
    /// Only StatusCode is kept here. The ASP.NET HttpResponse also has headers, a content type and
    /// an output stream, which this stub lacks.
    /// </summary>
    public class HttpResponse
    {
        public int StatusCode { get; set; } = 200;
    }

    public class HttpContext
    {
        private readonly HttpListenerContext mContext;

        internal HttpContext(HttpListenerContext context)
        {
            mContext = context;
        }

        internal Func<AspNetWebSocketContext, Task> WebSocketHandler { get; private set; }

        public bool IsWebSocketRequest => mContext.Request.IsWebSocketRequest;

        public HttpResponse Response { get; } = new HttpResponse();

        ///<summary>Has the host accept the WebSocket after ProcessRequest and run the handler over it.</summary>
        public void AcceptWebSocketRequest(Func<AspNetWebSocketContext, Task> handler)
        {
            WebSocketHandler = handler;
        }
    }

    ///<summary>Stand-in for IIS: serves a new IHttpHandler from the factory for each request to the prefix.</summary>
    public sealed class WebHost : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly Func<IHttpHandler> mHandlerFactory;

        public WebHost(string prefix, Func<IHttpHandler> handlerFactory)
        {
            mHandlerFactory = handlerFactory;
            mListener.Prefixes.Add(prefix);
            mListener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await mListener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return; // closed by Dispose
                    }
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        private async Task Serve(HttpListenerContext listenerContext)
        {
            var context = new HttpContext(listenerContext);
            try
            {
                mHandlerFactory().ProcessRequest(context);
                if (context.WebSocketHandler == null)
                {
                    listenerContext.Response.StatusCode = context.Response.StatusCode;
                    listenerContext.Response.Close();
                    return;
                }
                HttpListenerWebSocketContext webSocketContext = await listenerContext.AcceptWebSocketAsync(null);
                using (webSocketContext.WebSocket)
                {
                    await context.WebSocketHandler(new AspNetWebSocketContext(webSocketContext));
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("WebHost: " + e);
            }
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }
}

namespace System.Web.WebSockets
{
    /// <summary>
    /// Only the WebSocketContext members are forwarded here. The ASP.NET class adds more, such as
    /// Path, QueryString and UserAgent, which this stub lacks.
    /// </summary>
    public class AspNetWebSocketContext : WebSocketContext
    {
        private readonly WebSocketContext mContext;

        internal AspNetWebSocketContext(WebSocketContext context)
        {
            mContext = context;
        }

        public override CookieCollection CookieCollection => mContext.CookieCollection;
        public override NameValueCollection Headers => mContext.Headers;
        public override bool IsAuthenticated => mContext.IsAuthenticated;
        public override bool IsLocal => mContext.IsLocal;
        public override bool IsSecureConnection => mContext.IsSecureConnection;
        public override string Origin => mContext.Origin;
        public override Uri RequestUri => mContext.RequestUri;
        public override string SecWebSocketKey => mContext.SecWebSocketKey;
        public override IEnumerable<string> SecWebSocketProtocols => mContext.SecWebSocketProtocols;
        public override string SecWebSocketVersion => mContext.SecWebSocketVersion;
        public override IPrincipal User => mContext.User;
        public override WebSocket WebSocket => mContext.WebSocket;
    }
}
