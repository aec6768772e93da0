/*
 * Runs a server bus and a client bus against one INI file to show a round trip: the client
 * broadcasts two messages, the server's handler answers each on the sender's handle, and then the
 * server broadcasts once. Two countdown events let Main wait for the client's handler, which runs
 * on another thread, before it disconnects both buses.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using RENBEMEX.Zeus.ZeBusWrapper;

namespace ZeBusExample
{
    /// <summary>
    /// A server bus, fed through a queue, and a client bus talk over 127.0.0.1: the client writes
    /// two messages, the server answers each sender, then writes once to all its peers.
    /// </summary>
    class Program
    {
        static int Main()
        {
            string l_strINIFileName = Path.Combine(AppContext.BaseDirectory, "zebus.ini");
            // Counts the two answers to the client's messages; l_oGoodbye then takes the server's
            // final broadcast, so the client's handler signals whichever of the two is still
            // unset.
            CountdownEvent l_oAnswers = new CountdownEvent(2);
            CountdownEvent l_oGoodbye = new CountdownEvent(1);

            DotNetZebus l_oServer = new DotNetZebus("ExampleServer", "ExampleServerQueue", ZEBUS_CONNECTOR_TYPE.QUEUED);
            l_oServer.DotNetZebusDataHandlerDelegateFunction = delegate(Byte[] bytes, IntPtr handle)
            {
                string l_strText = Encoding.ASCII.GetString(bytes);
                Console.WriteLine("server got: " + l_strText);
                l_oServer.Write("answer to " + l_strText, handle);
            };
            DotNetZebus l_oClient = new DotNetZebus("ExampleClient", null, ZEBUS_CONNECTOR_TYPE.DIRECT);
            l_oClient.DotNetZebusDataHandlerDelegateFunction = delegate(Byte[] bytes, IntPtr handle)
            {
                Console.WriteLine("client got: " + Encoding.ASCII.GetString(bytes));
                (l_oAnswers.IsSet ? l_oGoodbye : l_oAnswers).Signal();
            };

            // The || stops at the first failure, so the client is never connected if the server
            // could not connect.
            if (!l_oServer.Connect(l_strINIFileName, "SERVER") || !l_oClient.Connect(l_strINIFileName, "CLIENT"))
            {
                Console.WriteLine("could not connect the buses");
                return 1;
            }
            Console.WriteLine("server: " + l_oServer.ConnectionConfige);
            Console.WriteLine("client: " + l_oClient.ConnectionConfige);

            l_oClient.WriteAll("first message");
            l_oClient.WriteAll("second message");
            l_oAnswers.Wait(5000);
            l_oServer.WriteAll("goodbye to all peers");
            l_oGoodbye.Wait(5000);

            Console.WriteLine("client disconnect: " + l_oClient.Disconnect());
            Console.WriteLine("server disconnect: " + l_oServer.Disconnect());
            return 0;
        }
    }
}
