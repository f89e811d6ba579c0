// The licenses interface in use: a LICENSES server, a client of it, and the web endpoint on the
// stand-in web host. See README.md.
using System;
using System.IO;
using System.Web;
using Ixvera.IFace.Licenses;
using Ixvera.Proglibs.Ipc2;

// Chooses a role from the first argument. "server" registers a PrintingDummy with DummyConnector
// until Enter is pressed. "client" connects and calls Dummy() a given number of times, then
// releases the proxy and disconnects. "web" serves LicensesBinaryEndpoint at a URL prefix until
// Enter. Any other input, including "web" without a prefix, falls through to the usage text and
// exit code 2.
switch (args.Length > 0 ? args[0] : "")
{
    case "server":
        DummyConnector.RegisterServer(new PrintingDummy());
        Console.WriteLine("LICENSES server running; press Enter to stop.");
        Console.ReadLine();
        DummyConnector.UnregisterServer();
        return 0;
    case "client":
        // The count defaults to 1. A non-numeric count makes int.Parse throw FormatException,
        // which the IOException catch below does not handle.
        int count = args.Length > 2 ? int.Parse(args[2]) : 1;
        try
        {
            IDummy proxy = DummyConnector.Connect(args.Length > 1 ? args[1] : null);
            for (int i = 0; i < count; i++)
            {
                proxy.Dummy();
            }
            ((IProxy)proxy).ReleaseReferences();
            DummyConnector.Disconnect(proxy);
        }
        catch (IOException e)
        {
            Console.Error.WriteLine("error: " + e.Message);
            return 1;
        }
        Console.WriteLine("Called Dummy() " + count + " time(s), released the proxy and disconnected.");
        return 0;
    case "web" when args.Length > 1:
        using (new WebHost(args[1], () => new LicensesBinaryEndpoint()))
        {
            Console.WriteLine("LicensesBinaryEndpoint serves " + args[1] + "; press Enter to stop.");
            Console.ReadLine();
        }
        return 0;
}
Console.Error.WriteLine("usage: Licenses server | client [host] [count] | web <prefix, such as http://127.0.0.1:8080/licenses/>");
return 2;

///<summary>The server's IDummy: prints a numbered line for each call.</summary>
class PrintingDummy : IDummy
{
    private int mCalls;

    public void Dummy()
    {
        // The pre-increment numbers the first call 1 on the single registered instance.
        Console.WriteLine("Dummy() call " + ++mCalls);
    }
}
