/*
 * Publishes an IDummy implementation as the "LICENSES" server and connects clients to it, using
 * one shared static connector. Registering sets a protocol checksum and gives the connection layer
 * a factory that builds a DummyStub through the given brokers. Connecting sends a function-0
 * request, reads back the server's stub id and version string, and turns the id into a proxy.
 * Overloads that leave out arguments use no remote access, a null host and a new InterfaceBrokers.
 */
using System.Collections.Generic;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Licenses
{
    public class DummyConnector : Connector
    {
        /// <summary>
        /// Every static method here works on this one connector, so registering, connecting and
        /// disconnecting all share its state.
        /// </summary>
        private static DummyConnector sInstance = new DummyConnector();
        private const string CLIENT_VERSION = "1.0.0";
    
        ///<summary>Creates the server.</summary>
        public static void RegisterServer(IDummy instance)
        {
            RegisterServerUsingBrokers(instance, false, new InterfaceBrokers());
        }
    
        // Create the server
        public static void RegisterServer(IDummy instance, bool allowRemote)
        {
            RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
        }

        ///<summary>Creates the server.</summary>
        public static void RegisterServerUsingBrokers(IDummy instance, IInterfaceBrokers brokers)
        {
            RegisterServerUsingBrokers(instance, false, brokers);
        }
    
        // Create the server
        public static void RegisterServerUsingBrokers(IDummy instance, bool allowRemote, IInterfaceBrokers brokers)
        {
            sInstance.SetProtocolChksum("891F800DF1D4C37EF7E1CE107281E9EF");
    
            // This module list matches the client's list in ConnectUsingBrokers, and it is the
            // name that proxies and stubs pass to GetModuleId.
            var directClientModules = new List<string>
            {
            "licenses",
            };
            sInstance.RegisterServerImpl("LICENSES", allowRemote, typeof(IDummy), instance, (key, id, ch) => brokers.Licenses.MakeDummyStub(key, id, ch, brokers, instance), directClientModules);
        }
    
        public static void UnregisterServer()
        {
            sInstance.UnregisterServerImpl();
        }

        ///<summary>Connects a client.</summary>
        public static IDummy Connect()
        {
            return ConnectUsingBrokers(null, new InterfaceBrokers());
        }
    
        // Connect a client
        public static IDummy Connect(string host)
        {
            return ConnectUsingBrokers(host, new InterfaceBrokers());
        }

        ///<summary>Connects a client.</summary>
        public static IDummy ConnectUsingBrokers(IInterfaceBrokers brokers)
        {
            return ConnectUsingBrokers(null, brokers);
        }
    
        // Connect a client
        public static IDummy ConnectUsingBrokers(string host, IInterfaceBrokers brokers)
        {
            var directServerModules = new List<string>
            {
            "licenses",
            };
            ConnectionHandler connectionHandler = sInstance.ConnectImpl("LICENSES", host, directServerModules);
    
            // The nine bytes are the request header: a 4-byte instance id, a 1-byte module id and
            // a 4-byte function id, and function id 0 is DUMMY__CONNECT.
            ByteStream toSend = connectionHandler.Allocate(9);
            IntMarshaller.Encode(toSend.Writer, 0, connectionHandler); // Connector instance Id
            ByteMarshaller.Encode(toSend.Writer, 0, connectionHandler); // Module Id
            IntMarshaller.Encode(toSend.Writer, 0, connectionHandler); // Function Id
    
            ByteStream received = connectionHandler.Send(toSend, true);
            // The reads follow the order in which the stub writes its connect reply, stub id first
            // and then version, and both must finish before the stream is freed.
            IDummy result = DummyMarshaller.Decode(received.Reader, connectionHandler, brokers);
            string serverVersion = StringMarshaller.Decode(received.Reader, connectionHandler);
            connectionHandler.Free(received);
    
            // This checks against DummyStub's SERVER_VERSION after the proxy has already been
            // made.
            Dus.Assert(serverVersion == CLIENT_VERSION, "Server version differs from client version (" + serverVersion + " != " + CLIENT_VERSION + ")", "DUS");
            return result;
        }

        ///<summary>Disconnects a client.</summary>
        public static void Disconnect(IDummy connectorProxy)
        {
            // The argument must be a DummyProxy as Connect returns; with any other IDummy the
            // as-cast gives null and the call throws NullReferenceException.
            sInstance.DisconnectImpl((connectorProxy as DummyProxy).GetConnectionHandler());
        }
    }
}
