/*
 * Declares the native entry points of the bus library for P/Invoke and builds the configuration
 * structure they accept. Every import uses StdCall and binds by entry-point name, so a managed
 * name can differ from the native export. By default strings go out as ANSI, and StringBuilder
 * arguments act as buffers that the native side fills. The two GetConfigData overloads fill a
 * tagZMIR_ConfigData either from an INI section, with a default for each key, or from fixed
 * values. The result can be passed to the struct form of createZebusInstance through the Connect
 * methods.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using RENBEMEX.Zeus.Utilities;

namespace RENBEMEX.Zeus.ZeBusWrapper
{
    /// <summary>
    /// ZeBus class provide a .Net interface for the C++ nucleus class.
    /// </summary>
    public enum APPLICATION_TYPE
    {
        APPLICATION_THREADED = 0,
        APPLICATION_UNTHREADED = 1
    };    

    public class ZeBus_PInvoke
    {           
        /// <summary>
        /// Public, writable default file name; neither GetConfigData overload reads it, since both
        /// take their input as parameters or use fixed values.
        /// </summary>
        public static string m_gstrINIFileName = "TestZeBus.ini";
        
        ///Zebus constant
        public const string m_gstrDllName = "DotNetZebus.dll";

        #region External Nucleus DLL functions definition                               

        /// <summary>
        /// INI-based creation. ZebusConnector treats an IntPtr.Zero result as a failed connect.
        /// fpCallback is the read callback pointer, and strMCSectionName may be null.
        /// strConfigeInfo is marshaled as a buffer of its current capacity, so the caller must size
        /// it beforehand; ZebusConnector uses 2048.
        /// </summary>
        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "createZebusInstace")]
        public static extern IntPtr createZebusInstance(
                String strConfigeFileName, String strConfigeSectionName,
                IntPtr fpCallback, StringBuilder strConfigeInfo, int iPurgeQueue, String strMCSectionName);

        /// <summary>
        /// Same managed name, bound to a different export; C# picks this overload when the first
        /// argument is the struct. tagZMIR_ConfigData is a struct, so it is passed by value and the
        /// native side gets a copy.
        /// </summary>
        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "createZebusInstaceUsingStruct")]
        public static extern IntPtr createZebusInstance(
                tagZMIR_ConfigData eZMIR_ConfigData,
                IntPtr fpCallback, StringBuilder strConfigeInfo, int iPurgeQueue);

        /// <summary>
        /// Ends a native instance; ZebusConnector sets its stored pointer to IntPtr.Zero after this
        /// call.
        /// </summary>
        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int disconnect(IntPtr pZebusInstance);

        /// <summary>
        /// The bool argument is marshaled as a 4-byte Win32 BOOL by default, both here and in
        /// setAsynchWrite.
        /// </summary>
        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int setAsynchRead(IntPtr pZebusInstance, IntPtr fpCallback, bool isSubscribe);

        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int setAsynchWrite(IntPtr pZebusInstance, IntPtr fpCallback, bool isSubscribe);

        /* Read from the device into <buffer>.  Returns the number of
           bytes read on success, -1 on failure. */
        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "readWithHandle")]
        public static extern Int32 read(IntPtr pZebusInstance, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] Byte[] buffer, IntPtr handle);        
        /* Write to the device from <buffer>.  Returns the number of bytes
           written on success, -1 on failure. */
        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "writeWithHandle")]
        public static extern Int32 write(IntPtr pZebusInstance, [In, MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] Byte[] buffer, UInt32 len, IntPtr handle);

        /// <summary>
        /// Same managed name as the handle overload, which binds writeWithHandle; C# picks this one
        /// when the last argument is a string. Callers pass buffer.Length as len.
        /// </summary>
        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "writeUnicast")]
        public static extern Int32 write(IntPtr pZebusInstance, [In, MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] Byte[] buffer, UInt32 len, String unicastAdd);

        /// <summary>
        /// Takes neither a handle nor an address, only the instance, the buffer and its length.
        /// </summary>
        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "writeAll")]
        public static extern Int32 writeAll(IntPtr pZebusInstance, [In, MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] Byte[] buffer, UInt32 len);

        /// <summary>
        /// Needs both the instance and the peer handle, unlike closeSocket, which takes only the
        /// handle.
        /// </summary>
        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "closeConnection")]
        public static extern Int32 closeConnection(IntPtr pZebusInstance, IntPtr socketHandle);

        /// <summary>
        /// The only import here that takes no instance pointer.
        /// </summary>
        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "closeSocket")]
        public static extern Int32 closeSocket(IntPtr socketHandle);

        /// <summary>
        /// This and the following administration imports take the instance pointer from the caller;
        /// ZebusConnector passes it through without checking.
        /// </summary>
        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "RemoveMessage")]
        public static extern Int32 RemoveMessage(IntPtr pZebusInstance, String sHopId, String sUnitId, Int32 iForkId);

        /// <summary>
        /// ulMod and ulResult have the same unsigned type as m_uiMod and m_uiResult in the
        /// configuration struct.
        /// </summary>
        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "Restart")]
        public static extern Int32 Restart(IntPtr pZebusInstance, UInt32 ulMod, UInt32 ulResult);

        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "MoveNext")]
        public static extern Int32 MoveNext(IntPtr pZebusInstance);

        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "PurgeQueue")]
        public static extern Int32 PurgeQueue(IntPtr pZebusInstance);

        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "SetPriority")]
        public static extern Int32 SetPriority(IntPtr pZebusInstance, Int32 iPriority);

        /// <summary>
        /// Reads one key into strValue. Like strConfigeInfo, the StringBuilder is passed as a
        /// buffer of its current capacity, so the caller must size it before the call.
        /// </summary>
        [DllImport(m_gstrDllName, CallingConvention = CallingConvention.StdCall, EntryPoint = "ReadFromConfigeFile")]
        public static extern Int32 ReadFromConfigeFile(
            String strConfigFileName, String strConfigSectionName,
            String strKey, StringBuilder strValue);

        #endregion

        #region For Getting ZeBus Configuration

        /// <summary>
        /// Fills each struct field from one INI key, where the third argument of every call is the
        /// default given to IniFile. Enum fields are cast from the integer without a range check,
        /// so SCHED_TYPE=9 is stored as (SCHEDULING_STRATEGY_TYPE)9 even if no member has that
        /// value.
        /// </summary>
        static public tagZMIR_ConfigData GetConfigData(string strINIFileName, string strSectionName)
        {
            IniFile ZeBusConfigfile = new IniFile(strINIFileName);

            // The local struct starts unassigned, and C# rejects the return unless every field is
            // set below. A new field in tagZMIR_ConfigData therefore needs a line here and in the
            // fixed overload.
            tagZMIR_ConfigData stZMIR_ConfigData;            

		    stZMIR_ConfigData.m_eCommtype		            = (COMMTYPE) ZeBusConfigfile.GetInt16(strSectionName,"COMM_TYPE", 1);
		    stZMIR_ConfigData.m_eCommChanel		            = (COMMCHNNEL) ZeBusConfigfile.GetInt16(strSectionName,"COMM_CHANNEL", 1);//TCP
		    stZMIR_ConfigData.m_eConcurrencyStrategy        = (CONCURRENCY_STRATEGY_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"CON_TYPE", 2);//Reactive
		    stZMIR_ConfigData.m_eCreationStrategy           = (CREATION_STRATEGY_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"CREA_TYPE", 1);//Creation
		    stZMIR_ConfigData.m_eSchedulingStrategy         = (SCHEDULING_STRATEGY_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"SCHED_TYPE", 3);//Reactive
		    stZMIR_ConfigData.m_eDgramType		            = (DGRAM_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"DGRAM_TYPE", 3);// UCAST
		    stZMIR_ConfigData.m_eImplementationType	        = (IMPLEMENTATION_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"IMPL_TYPE", 1);//SYNCH
		    stZMIR_ConfigData.m_ePipeType		            = (PIPE_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"PIPE_TYPE", 1);//SPIPE
		    // PORT defaults to 0 when the key is absent.
		    stZMIR_ConfigData.m_iPortNo		                = ZeBusConfigfile.GetInt32(strSectionName,"PORT", 0);

            // SERVER_ADD and MULTICAST_ADD share one default, while SOURCE_ADD defaults to
            // localhost.
            stZMIR_ConfigData.m_strServerAdd                = ZeBusConfigfile.GetString(strSectionName,"SERVER_ADD", "239.239.1.2");
            stZMIR_ConfigData.m_strSourceAdd                = ZeBusConfigfile.GetString(strSectionName,"SOURCE_ADD", "localhost");
            stZMIR_ConfigData.m_pchMulticastAdd             = ZeBusConfigfile.GetString(strSectionName,"MULTICAST_ADD", "239.239.1.2");

            stZMIR_ConfigData.m_eCompressionType            = (COMPRESSION_TYPE)ZeBusConfigfile.GetInt16(strSectionName, "COMPR_TYPE", 8);
            stZMIR_ConfigData.m_eFragmentationType          = (FRAGMENTATION_TYPE)ZeBusConfigfile.GetInt16(strSectionName, "FRAGM_TYPE", 0);
        
            // The three option flags default to 1 and are cast to ZEBUS_OPTION_STATE the same way
            // as the enums above.
            stZMIR_ConfigData.m_bIsCompressionEnabled            = (ZEBUS_OPTION_STATE) ZeBusConfigfile.GetInt16(strSectionName,"COMPR_ENABLE", 1);
            stZMIR_ConfigData.m_bIsPackingAtDispatchEnabled      = (ZEBUS_OPTION_STATE) ZeBusConfigfile.GetInt16(strSectionName,"PACK_ENABLE", 1);
            stZMIR_ConfigData.m_bIsUnPackingAtRecievalEnabled    = (ZEBUS_OPTION_STATE) ZeBusConfigfile.GetInt16(strSectionName,"UNPACK_ENABLE", 1);
        
            // Size and interval keys are read with GetInt32; keys such as CLIENT_NO, SEQUENCE_NO
            // and MSG_PRIORITY below are read with GetInt16.
            stZMIR_ConfigData.m_iPacketSendInterval         = ZeBusConfigfile.GetInt32(strSectionName,"PACKET_SEND_INTERVAL", 1500);
            stZMIR_ConfigData.m_iPacketCountThreshold       = ZeBusConfigfile.GetInt32(strSectionName,"PACKET_COUNT_THRESHOLD", 10);
            stZMIR_ConfigData.m_iPacketSizeThreshold        = ZeBusConfigfile.GetInt32(strSectionName,"PACKET_SIZE_THRESHOLD", 32767);
            stZMIR_ConfigData.m_iSendBufferSize             = ZeBusConfigfile.GetInt32(strSectionName,"SEND_BUFFER_SIZE", 32767);
            stZMIR_ConfigData.m_iReceiveBufferSize          = ZeBusConfigfile.GetInt32(strSectionName,"RECEIVE_BUFFER_SIZE", 32767);
            stZMIR_ConfigData.m_iKeepAliveSize              = ZeBusConfigfile.GetInt32(strSectionName,"KEEP_ALIVE_SIZE", 32767);
            stZMIR_ConfigData.m_bIsNoDelayEnabled           = (ZEBUS_OPTION_STATE) ZeBusConfigfile.GetInt16(strSectionName,"NO_DELAY_ENABLED", 0);
            stZMIR_ConfigData.m_iNoDelaySize                = ZeBusConfigfile.GetInt32(strSectionName,"NO_DELAY_SIZE", 32767);
            stZMIR_ConfigData.m_iClientNo                   = ZeBusConfigfile.GetInt16(strSectionName,"CLIENT_NO", 0);
            stZMIR_ConfigData.m_eMemoryType                 = (MEMORY_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"MEMORY_TYPE", 0);
            stZMIR_ConfigData.m_eReadWriteImplType          = (READ_WRITE_IMPL_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"READ_WRITE_IMPL_TYPE", 1);
            stZMIR_ConfigData.m_eWriteType                  = (WRITE_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"WRITE_TYPE", 0);
            stZMIR_ConfigData.m_eReadType                   = (READ_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"READ_TYPE", 0);
            stZMIR_ConfigData.m_iSequenceNo                 = ZeBusConfigfile.GetInt16(strSectionName,"SEQUENCE_NO", 1);
            stZMIR_ConfigData.m_iPriority                   = ZeBusConfigfile.GetInt16(strSectionName,"MSG_PRIORITY", 3);
            stZMIR_ConfigData.m_iQueueCommType              = (QUEUE_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"QUEUE_TYPE", 1);
            stZMIR_ConfigData.m_iMsgType                    = (MESSAGE_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"MESSAGE_TYPE", 1);
            stZMIR_ConfigData.m_iDestinationType            = (DESTINATION_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"DESTINATION_TYPE", 1);
            stZMIR_ConfigData.m_iQueueActionValue           = (QUEUE_ACTION) ZeBusConfigfile.GetInt16(strSectionName,"QUEUE_ACTION", 2);

            // The four name strings fall back to fixed text when their keys are absent;
            // MSG_DESCRIPTOR's default differs from the one in the fixed overload.
            stZMIR_ConfigData.m_pchQueueName                = ZeBusConfigfile.GetString(strSectionName,"QUEUE_NAME", "QueueName");
            stZMIR_ConfigData.m_pchConnectionName           = ZeBusConfigfile.GetString(strSectionName,"CONNECTION_NAME", "ConnectionName");
            stZMIR_ConfigData.m_pchSubscriberName           = ZeBusConfigfile.GetString(strSectionName,"SUBSCRIBER_NAME", "SubscriberName");
            stZMIR_ConfigData.m_pchMessageDescriptor        = ZeBusConfigfile.GetString(strSectionName,"MSG_DESCRIPTOR", "MSMQ");

            stZMIR_ConfigData.m_eQueueImplementationType    = (QUEUE_IMPLEMENTATION_TYPE) ZeBusConfigfile.GetInt16(strSectionName,"QUEUE_IMPL_TYPE", 2);
            // The (UInt32) casts are unchecked by default, so MOD=-1 is stored as 4294967295
            // instead of failing; RESULT and NO_OF_CONNECTIONS behave the same way.
            stZMIR_ConfigData.m_uiMod                       = (UInt32) ZeBusConfigfile.GetInt32(strSectionName,"MOD", 1);
            stZMIR_ConfigData.m_uiResult                    = (UInt32) ZeBusConfigfile.GetInt32(strSectionName,"RESULT", 0);
            // Key names differ from field names here: TCP_CLIENT_QUEUED_IMPL fills
            // m_iTCPQueuedImpl, NO_OF_CONNECTIONS the server backlog, and LOOP_BACK_PORT
            // m_iACELocalPort.
            stZMIR_ConfigData.m_iTCPQueuedImpl              = ZeBusConfigfile.GetInt32(strSectionName,"TCP_CLIENT_QUEUED_IMPL", 0);
            stZMIR_ConfigData.m_iTCPServerBackLog           = (UInt32) ZeBusConfigfile.GetInt32(strSectionName,"NO_OF_CONNECTIONS", 10);
            stZMIR_ConfigData.m_iACELocalPort               = ZeBusConfigfile.GetInt32(strSectionName,"LOOP_BACK_PORT", 15000);
        
            // TCP_KEEP_ALIVE is read with GetInt32 rather than GetInt16 before the cast, and
            // ZEBUS_LOG is stored as a raw int with a default of -1.
            stZMIR_ConfigData.m_priv_bisKeepAliveEnabled    = (ZEBUS_OPTION_STATE) ZeBusConfigfile.GetInt32(strSectionName,"TCP_KEEP_ALIVE", 1);
            stZMIR_ConfigData.m_priv_activityLogtype       = ZeBusConfigfile.GetInt32(strSectionName, "ZEBUS_LOG", -1);
            return stZMIR_ConfigData;
        }

        /// <summary>
        /// Builds the struct from fixed values without reading any file. Some values differ from
        /// the INI overload's defaults: the server and source address defaults are swapped, and the
        /// message descriptor text differs. The two overloads therefore do not give the same
        /// struct.
        /// </summary>
        static public tagZMIR_ConfigData GetConfigData()
        {
            tagZMIR_ConfigData stZMIR_ConfigData;

            stZMIR_ConfigData.m_eCommtype = COMMTYPE.CLIENT;
            stZMIR_ConfigData.m_eCommChanel = COMMCHNNEL.TCPCOMM;//TCP
            stZMIR_ConfigData.m_eConcurrencyStrategy = CONCURRENCY_STRATEGY_TYPE.REACTIVE_CONCURRENCY_STRATEGY;//Reactive
            stZMIR_ConfigData.m_eCreationStrategy = CREATION_STRATEGY_TYPE.CREATION_STRATEGY;//Creation
            stZMIR_ConfigData.m_eSchedulingStrategy = SCHEDULING_STRATEGY_TYPE.REACTIVE_SCHEDULING_STRATEGY;//Reactive
            stZMIR_ConfigData.m_eDgramType = DGRAM_TYPE.MCAST;
            stZMIR_ConfigData.m_eImplementationType = IMPLEMENTATION_TYPE.ASYNCH_IMPL;
            stZMIR_ConfigData.m_ePipeType = PIPE_TYPE.SPIPE;//SPIPE
            // The port is 0 here as well.
            stZMIR_ConfigData.m_iPortNo = 0;

            stZMIR_ConfigData.m_strServerAdd = "localhost";
            stZMIR_ConfigData.m_strSourceAdd = "239.239.1.2";
            stZMIR_ConfigData.m_pchMulticastAdd = "239.239.1.2";

            // Compression and fragmentation are given here as named enum members rather than
            // numbers.
            stZMIR_ConfigData.m_eCompressionType = COMPRESSION_TYPE.cZ_LZO_1Z;
            stZMIR_ConfigData.m_eFragmentationType = FRAGMENTATION_TYPE.STRING_BASED_FRAGMENTATION;

            stZMIR_ConfigData.m_bIsCompressionEnabled = ZEBUS_OPTION_STATE.ENABLE;
            stZMIR_ConfigData.m_bIsPackingAtDispatchEnabled = ZEBUS_OPTION_STATE.ENABLE;
            stZMIR_ConfigData.m_bIsUnPackingAtRecievalEnabled = ZEBUS_OPTION_STATE.ENABLE;

            stZMIR_ConfigData.m_iPacketSendInterval = 1500;
            stZMIR_ConfigData.m_iPacketCountThreshold = 10;
            stZMIR_ConfigData.m_iPacketSizeThreshold = 32767;
            stZMIR_ConfigData.m_iSendBufferSize = 32767;
            stZMIR_ConfigData.m_iReceiveBufferSize = 32767;
            stZMIR_ConfigData.m_iKeepAliveSize = 32767;
            stZMIR_ConfigData.m_bIsNoDelayEnabled = ZEBUS_OPTION_STATE.DISABLE;
            stZMIR_ConfigData.m_iNoDelaySize = 32767;
            stZMIR_ConfigData.m_iClientNo = 0;
            // MEMORY_TYPE, READ_WRITE_IMPL_TYPE, WRITE_TYPE and READ_TYPE are set by name here,
            // while the INI overload gives them numeric defaults.
            stZMIR_ConfigData.m_eMemoryType = MEMORY_TYPE.MEMORY_MAP_FILE;
            stZMIR_ConfigData.m_eReadWriteImplType = READ_WRITE_IMPL_TYPE.SINGLE_WRITER_SINGLE_READER;
            stZMIR_ConfigData.m_eWriteType = WRITE_TYPE.WRITE_RECORD;
            stZMIR_ConfigData.m_eReadType = READ_TYPE.READ_RECORD;
            stZMIR_ConfigData.m_iSequenceNo = 1;
            stZMIR_ConfigData.m_iPriority = 3;
            stZMIR_ConfigData.m_iQueueCommType = QUEUE_TYPE.MSMQ;
            stZMIR_ConfigData.m_iMsgType = MESSAGE_TYPE.EXPRESS;
            stZMIR_ConfigData.m_iDestinationType = DESTINATION_TYPE.SINGLE;
            stZMIR_ConfigData.m_iQueueActionValue = QUEUE_ACTION.READ;

            stZMIR_ConfigData.m_pchQueueName = "QueueName";
            stZMIR_ConfigData.m_pchConnectionName = "ConnectionName";
            stZMIR_ConfigData.m_pchSubscriberName = "SubscriberName";
            stZMIR_ConfigData.m_pchMessageDescriptor = "MsgDescriptor";

            stZMIR_ConfigData.m_eQueueImplementationType = QUEUE_IMPLEMENTATION_TYPE.NUCLEUS_COLLECTOR;
            stZMIR_ConfigData.m_uiMod = 1;
            stZMIR_ConfigData.m_uiResult = 0;
            stZMIR_ConfigData.m_iTCPQueuedImpl = 0;
            stZMIR_ConfigData.m_iTCPServerBackLog = 10;
            stZMIR_ConfigData.m_iACELocalPort = 15000;

            stZMIR_ConfigData.m_priv_bisKeepAliveEnabled = ZEBUS_OPTION_STATE.ENABLE;
            // -1, the same as the INI overload's default for ZEBUS_LOG.
            stZMIR_ConfigData.m_priv_activityLogtype = -1;
            return stZMIR_ConfigData;
        }
        #endregion        
    }
}
