// Stand-in for the maker's Ixvera.Proglibs.Dus trace library (no registry serves it): traces go
// to standard error, and a failed assertion or a fatal error traces and throws.
using System;
using System.Runtime.CompilerServices;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        private static string sName = "";

        ///<summary>Names the process in every trace.</summary>
        public static void Init(string name)
        {
            sName = name;
        }

        ///<summary>Writes one trace line to standard error.</summary>
        public static void Trace1(string message, string category, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string method = "")
        {
            Console.Error.WriteLine("[" + sName + "] " + category + " " + method + ": " + message);
        }

        public static void Assert(bool condition, string message, string category)
        {
            if (!condition)
            {
                Fatal("Assertion failed: " + message, category);
            }
        }

        ///<summary>Traces the error and throws: on a connection's thread, that ends the connection.</summary>
        public static void Fatal(string message, string category)
        {
            Trace1(message, category, "", 0, "Fatal");
            throw new InvalidOperationException(message);
        }

        public static void NonFatalException(Exception exception, string category, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string method = "")
        {
            Trace1(exception.ToString(), category, file, line, method);
        }

        public static void UnhandledException(object sender, Exception exception, string category, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string method = "")
        {
            Trace1("Unhandled: " + exception, category, file, line, method);
        }
    }
}
