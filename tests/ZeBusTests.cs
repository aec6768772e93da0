/*
 * Exercises DotNetZebus end to end over loopback TCP: each test writes an INI with a currently
 * free port, opens a server and one or two clients whose handlers feed Inbox collections, and
 * checks what arrives, on which handle and thread, and what the calls return. Hello comes first
 * wherever the server must answer, since the server gets a client's handle only from a received
 * message. Tests run one at a time because the logger test changes the working folder.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using RENBEMEX.Zeus.ZeBusWrapper;
using Xunit;

// The traffic log's path is relative to the working folder, which one test changes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZeBusWrapper.Tests;

/// <summary>Collects what a bus hands on, with the peer handle and the thread's name.</summary>
class Inbox
{
    readonly BlockingCollection<(string Text, IntPtr Handle, string Thread)> m_Items = new();

    /// <summary>
    /// The thread name lets a test tell queued delivery, whose thread carries the queue's name,
    /// from direct delivery.
    /// </summary>
    public void Add(byte[] bytes, IntPtr handle) => m_Items.Add((Encoding.ASCII.GetString(bytes), handle, Thread.CurrentThread.Name));

    public (string Text, IntPtr Handle, string Thread) Take()
    {
        // Fails the test instead of blocking forever when nothing comes within five seconds.
        Assert.True(m_Items.TryTake(out var l_Item, 5000), "nothing was received");
        return l_Item;
    }

    /// <summary>
    /// True when nothing arrives within 300 ms; an item that does arrive is taken and lost.
    /// </summary>
    public bool StaysEmpty() => !m_Items.TryTake(out _, 300);
}

public class ZeBusTests
{
    static int FreePort()
    {
        // Port 0 lets the system pick an unused port; it is released at once, so another process
        // could take it before the bus binds it.
        var l_Listener = new TcpListener(IPAddress.Loopback, 0);
        l_Listener.Start();
        int l_Port = ((IPEndPoint)l_Listener.LocalEndpoint).Port;
        l_Listener.Stop();
        return l_Port;
    }

    static string WriteIni(string text)
    {
        string l_Path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "zebus.ini");
        File.WriteAllText(l_Path, text);
        return l_Path;
    }

    /// <summary>
    /// The server section gets COMM_TYPE 0 and a SOURCE_ADD, the client COMM_TYPE 1 and the
    /// SERVER_ADD to reach; serverExtra lands only in the server section.
    /// </summary>
    static string LoopbackIni(int port, string serverExtra = "") => WriteIni(
        $"[Server]\nCOMM_TYPE=0\nPORT={port}\nSOURCE_ADD=127.0.0.1\n{serverExtra}\n[Client]\nCOMM_TYPE=1\nPORT={port}\nSERVER_ADD=127.0.0.1\n");

    static DotNetZebus Open(string ini, string section, Inbox inbox, string name = null,
        ZEBUS_CONNECTOR_TYPE type = ZEBUS_CONNECTOR_TYPE.DIRECT, string queue = null)
    {
        // A Guid keeps default names unique; a fixed name is passed only where it matters, as for
        // the log file's name.
        var l_Bus = new DotNetZebus(name ?? section + Guid.NewGuid(), queue, type);
        l_Bus.DotNetZebusDataHandlerDelegateFunction = inbox.Add;
        Assert.True(l_Bus.Connect(ini, section));
        Assert.True(l_Bus.IsConnected);
        return l_Bus;
    }

    /// <summary>The client says hello so that the server has its handle.</summary>
    static IntPtr Hello(DotNetZebus client, Inbox serverInbox)
    {
        client.WriteAll("hello");
        var l_Got = serverInbox.Take();
        Assert.Equal("hello", l_Got.Text);
        return l_Got.Handle;
    }

    [Fact]
    public void SettingsAreReadFromTheIniWithFallbacks()
    {
        // Section and key names differ in case from what is asked, keys and values carry spaces,
        // and PORT=9 sits in another section, so the asserts show case-blind, trimmed,
        // section-scoped lookup.
        string l_Ini = WriteIni("[other]\nPORT=9\n[zebus]\n comm_type = 0 \nPort=4321\nserver_add=busHost\n"
            + "MSG_DESCRIPTOR = Orders\nCOMPR_TYPE=abc\n");

        tagZMIR_ConfigData l_Config = ZeBus_PInvoke.GetConfigData(l_Ini, "ZEBUS");

        Assert.Equal(COMMTYPE.SERVER, l_Config.m_eCommtype);
        Assert.Equal(4321, l_Config.m_iPortNo);
        Assert.Equal("busHost", l_Config.m_strServerAdd);
        Assert.Equal("Orders", l_Config.m_pchMessageDescriptor);
        // "abc" isn't a number, so the compression type keeps its fallback; the asserts below
        // check fallbacks of keys not written at all.
        Assert.Equal(COMPRESSION_TYPE.cZ_LZO_1Z, l_Config.m_eCompressionType);
        Assert.Equal("localhost", l_Config.m_strSourceAdd);
        Assert.Equal(DGRAM_TYPE.UCAST, l_Config.m_eDgramType);
        Assert.Equal(IMPLEMENTATION_TYPE.SYNCH_IMPL, l_Config.m_eImplementationType);
        Assert.Equal(10u, l_Config.m_iTCPServerBackLog);
        // With no file every key falls back, and the port's fallback is 0.
        Assert.Equal(0, ZeBus_PInvoke.GetConfigData(l_Ini + ".missing", "zebus").m_iPortNo);
    }

    [Fact]
    public void DirectDeliveryBothWaysInOrderWithAnsweringHandles()
    {
        string l_Ini = LoopbackIni(FreePort());
        Inbox l_ServerInbox = new(), l_ClientInbox = new();
        var l_Server = Open(l_Ini, "Server", l_ServerInbox);
        var l_Client = Open(l_Ini, "CLIENT", l_ClientInbox);

        IntPtr l_ToClient = Hello(l_Client, l_ServerInbox);
        // Write returns the bytes sent, three for "one"; the string and byte-array overloads
        // behave alike.
        Assert.Equal(3, l_Server.Write("one", l_ToClient));
        Assert.Equal(3, l_Server.Write(Encoding.ASCII.GetBytes("two"), l_ToClient));
        Assert.Equal("one", l_ClientInbox.Take().Text);
        var l_Two = l_ClientInbox.Take();
        Assert.Equal("two", l_Two.Text);

        // The handle that came with "two" stands for the server connection, so the client answers
        // on it.
        l_Client.Write("three", l_Two.Handle);
        l_Client.Write("four", l_Two.Handle);
        Assert.Equal("three", l_ServerInbox.Take().Text);
        Assert.Equal("four", l_ServerInbox.Take().Text);

        Assert.Equal(0, l_Client.Disconnect());
        Assert.Equal(0, l_Server.Disconnect());
    }

    [Fact]
    public void QueuedDeliveryRunsOnTheQueueThreadAndWaitsWhileStopped()
    {
        string l_Ini = LoopbackIni(FreePort());
        string l_Queue = "queue" + Guid.NewGuid();
        Inbox l_ServerInbox = new(), l_ClientInbox = new();
        // Only the server is queued; a fresh queue name keeps its queue apart from any other.
        var l_Server = Open(l_Ini, "Server", l_ServerInbox, null, ZEBUS_CONNECTOR_TYPE.QUEUED, l_Queue);
        var l_Client = Open(l_Ini, "Client", l_ClientInbox);

        l_Client.WriteAll("first");
        var l_First = l_ServerInbox.Take();
        Assert.Equal("first", l_First.Text);
        // Delivery ran on the queue's dispatch thread, which carries the queue's name.
        Assert.Equal(l_Queue, l_First.Thread);

        l_Server.StopQueueThread();
        l_Client.WriteAll("second");
        // While the queue thread is stopped, the received message waits and the handler is not
        // called within 300 ms.
        Assert.True(l_ServerInbox.StaysEmpty());
        l_Server.StartQueueThread();
        Assert.Equal("second", l_ServerInbox.Take().Text);

        l_Client.Disconnect();
        l_Server.Disconnect();
        // The same objects reconnect after Disconnect and still deliver through their handlers.
        Assert.True(l_Server.Connect(l_Ini, "Server"));
        Assert.True(l_Client.Connect(l_Ini, "Client"));
        l_Client.WriteAll("after reconnect");
        Assert.Equal("after reconnect", l_ServerInbox.Take().Text);

        l_Client.Disconnect();
        l_Server.Disconnect();
    }

    [Fact]
    public void ConnectsFromTheSettingsStructure()
    {
        int l_Port = FreePort();
        // Only the server settings come from an INI; the client's come from the parameterless
        // overload, with port and server address set by hand.
        tagZMIR_ConfigData l_ServerConfig = ZeBus_PInvoke.GetConfigData(LoopbackIni(l_Port), "Server");
        tagZMIR_ConfigData l_ClientConfig = ZeBus_PInvoke.GetConfigData();
        l_ClientConfig.m_iPortNo = l_Port;
        l_ClientConfig.m_strServerAdd = "127.0.0.1";
        Inbox l_ServerInbox = new(), l_ClientInbox = new();
        var l_Server = new DotNetZebus("StructServer", null, ZEBUS_CONNECTOR_TYPE.DIRECT);
        l_Server.DotNetZebusDataHandlerDelegateFunction = l_ServerInbox.Add;
        var l_Client = new DotNetZebus("StructClient", null, ZEBUS_CONNECTOR_TYPE.DIRECT);
        l_Client.DotNetZebusDataHandlerDelegateFunction = l_ClientInbox.Add;

        Assert.True(l_Server.Connect(l_ServerConfig));
        Assert.True(l_Client.Connect(l_ClientConfig));
        Hello(l_Client, l_ServerInbox);

        l_Client.Disconnect();
        l_Server.Disconnect();
    }

    [Fact]
    public void WriteAllReachesEveryClientAndUnicastReachesTheServer()
    {
        int l_Port = FreePort();
        string l_Ini = LoopbackIni(l_Port);
        Inbox l_ServerInbox = new(), l_FirstInbox = new(), l_SecondInbox = new();
        var l_Server = Open(l_Ini, "Server", l_ServerInbox);
        var l_First = Open(l_Ini, "Client", l_FirstInbox);
        var l_Second = Open(l_Ini, "Client", l_SecondInbox);
        Hello(l_First, l_ServerInbox);
        Hello(l_Second, l_ServerInbox);

        // The 3 is the length of "all", not the number of clients, which is two.
        Assert.Equal(3, l_Server.WriteAll("all"));
        Assert.Equal("all", l_FirstInbox.Take().Text);
        Assert.Equal("all", l_SecondInbox.Take().Text);

        // A client can address the server by "host:port" text instead of a handle; 7 is the length
        // of "unicast".
        Assert.Equal(7, l_First.Write("unicast", "127.0.0.1:" + l_Port));
        Assert.Equal("unicast", l_ServerInbox.Take().Text);

        l_First.Disconnect();
        l_Second.Disconnect();
        l_Server.Disconnect();
    }

    [Fact]
    public void LoggerWritesTheTrafficToItsFile()
    {
        string l_OldFolder = Directory.GetCurrentDirectory();
        // The log is written under Logs relative to the working folder, so the test moves into a
        // fresh temp folder and restores the old one in finally.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        try
        {
            string l_Ini = LoopbackIni(FreePort(), "LOGGER=on");
            Inbox l_ServerInbox = new(), l_ClientInbox = new();
            var l_Server = Open(l_Ini, "Server", l_ServerInbox, "LogBus");
            var l_Client = Open(l_Ini, "Client", l_ClientInbox);
            Assert.True(l_Server.LoggerOn);
            Assert.False(l_Client.LoggerOn);

            l_Server.Write("pong", Hello(l_Client, l_ServerInbox));
            Assert.Equal("pong", l_ClientInbox.Take().Text);
            l_Client.Disconnect();
            l_Server.Disconnect();

            // The day format "d" has no leading zero, and the path uses a backslash separator.
            string l_Log = File.ReadAllText(string.Format("Logs\\LogBus_{0}.log", DateTime.Now.ToString("yyyy_MM_d")));
            Assert.Contains("Data to caller application: hello", l_Log);
            Assert.Contains("Write: pong", l_Log);
        }
        finally
        {
            Directory.SetCurrentDirectory(l_OldFolder);
        }
    }

    [Fact]
    public void CloseConnectionDropsOnePeerAndDisconnectEndsTheBus()
    {
        string l_Ini = LoopbackIni(FreePort());
        Inbox l_ServerInbox = new(), l_FirstInbox = new(), l_SecondInbox = new();
        var l_Server = Open(l_Ini, "Server", l_ServerInbox);
        var l_First = Open(l_Ini, "Client", l_FirstInbox);
        var l_Second = Open(l_Ini, "Client", l_SecondInbox);
        IntPtr l_ToFirst = Hello(l_First, l_ServerInbox);
        IntPtr l_ToSecond = Hello(l_Second, l_ServerInbox);

        // Closing one peer's connection leaves the bus up: a write to that handle then returns -1
        // while the other client is still reached.
        Assert.Equal(0, l_Server.closeConnection(l_ToFirst));
        Assert.Equal(-1, l_Server.Write("gone", l_ToFirst));
        Assert.Equal(4, l_Server.Write("here", l_ToSecond));
        Assert.Equal("here", l_SecondInbox.Take().Text);
        Assert.True(l_FirstInbox.StaysEmpty());

        Assert.Equal(0, l_Server.Disconnect());
        Assert.False(l_Server.IsConnected);
        // A second Disconnect returns -1, as does one on a bus that never connected.
        Assert.Equal(-1, l_Server.Disconnect());
        l_First.Disconnect();
        l_Second.Disconnect();
    }

    [Fact]
    public void OwnReadAndWriteCallbacksCanSubscribeAndUnsubscribe()
    {
        string l_Ini = LoopbackIni(FreePort());
        Inbox l_ServerInbox = new(), l_ClientInbox = new(), l_Read = new(), l_Written = new();
        // Builds a native-callable delegate that copies len bytes out of the unmanaged buffer into
        // the given inbox and reports them all as handled.
        ZebusConnector.CallbackAsynchReadDelegate RecordInto(Inbox inbox) => (buffer, len, handle) =>
        {
            byte[] l_Bytes = new byte[len];
            Marshal.Copy(buffer, l_Bytes, 0, (int)len);
            inbox.Add(l_Bytes, handle);
            return (int)len;
        };
        var l_OnRead = RecordInto(l_Read);
        var l_OnWrite = RecordInto(l_Written);
        var l_Server = Open(l_Ini, "Server", l_ServerInbox);
        var l_Client = Open(l_Ini, "Client", l_ClientInbox);

        // Subscribing the write callback makes it see the client's own outgoing hello.
        Assert.Equal(0, l_Client.SetAsynchWrite(Marshal.GetFunctionPointerForDelegate(l_OnWrite), true));
        Hello(l_Client, l_ServerInbox);
        Assert.Equal("hello", l_Written.Take().Text);
        l_Client.SetAsynchWrite(Marshal.GetFunctionPointerForDelegate(l_OnWrite), false);

        // While the server's read callback is subscribed it takes the data, and the server's
        // normal handler gets none.
        Assert.Equal(0, l_Server.SetAsynchRead(Marshal.GetFunctionPointerForDelegate(l_OnRead), true));
        l_Client.WriteAll("mine");
        Assert.Equal("mine", l_Read.Take().Text);
        Assert.True(l_ServerInbox.StaysEmpty());

        l_Server.SetAsynchRead(Marshal.GetFunctionPointerForDelegate(l_OnRead), false);
        l_Client.WriteAll("nobody");
        Assert.True(l_Read.StaysEmpty());
        Assert.True(l_ServerInbox.StaysEmpty());
        Assert.True(l_Written.StaysEmpty());

        l_Client.Disconnect();
        l_Server.Disconnect();
        // Native code holds only function pointers, which don't keep the delegates alive;
        // KeepAlive holds them until the buses are disconnected.
        GC.KeepAlive(l_OnRead);
        GC.KeepAlive(l_OnWrite);
    }

    [Fact]
    public void ConnectFailsWithNoListenerOrNoPort()
    {
        var l_Bus = new DotNetZebus("Failing", null, ZEBUS_CONNECTOR_TYPE.DIRECT);

        // Nothing listens on the freshly freed port, so the client's Connect fails.
        Assert.False(l_Bus.Connect(LoopbackIni(FreePort()), "Client"));
        Assert.False(l_Bus.IsConnected);
        Assert.False(l_Bus.Connect(WriteIni("[Client]\nSERVER_ADD=127.0.0.1\n"), "Client"));
        Assert.False(l_Bus.IsConnected);
        Assert.Equal(-1, l_Bus.Disconnect());
    }
}
