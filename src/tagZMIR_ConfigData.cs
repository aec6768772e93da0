/*
 * Declares the connector choice, option enums whose named values are the ones GetConfigData falls
 * back to, and the settings structure handed to the native library. The struct is marshalled field
 * by field in declaration order, each enum as a 32-bit int and each string as an ANSI char
 * pointer, so its layout is the contract with the native side.
 */
using System;
using System.Runtime.InteropServices;

namespace RENBEMEX.Zeus.ZeBusWrapper
{
    /// <summary>
    /// Chooses how DotNetZebus hands received data to the caller: directly on the native
    /// callback thread, or through a named ZeusQueue and its dispatch thread.
    /// </summary>
    public enum ZEBUS_CONNECTOR_TYPE
    {
        DIRECT = 0,
        /// <summary>
        /// QUEUED needs a queue name; the tests show its handler running on a thread named after
        /// that queue.
        /// </summary>
        QUEUED = 1
    };

    /// <summary>
    /// The values of the enums below are those of the INI fallbacks in
    /// ZeBus_PInvoke.GetConfigData(file, section), as the native side reads them.
    /// </summary>
    public enum COMMTYPE { SERVER = 0, CLIENT = 1 };
    /// <summary>
    /// Most of these enums name only the value the INI fallback produces; other values can still be
    /// set by casting an int, since C# enums are not limited to their named members.
    /// </summary>
    public enum COMMCHNNEL { TCPCOMM = 1 };
    public enum CONCURRENCY_STRATEGY_TYPE { REACTIVE_CONCURRENCY_STRATEGY = 2 };
    public enum CREATION_STRATEGY_TYPE { CREATION_STRATEGY = 1 };
    public enum SCHEDULING_STRATEGY_TYPE { REACTIVE_SCHEDULING_STRATEGY = 3 };
    public enum DGRAM_TYPE { MCAST = 2, UCAST = 3 };
    public enum IMPLEMENTATION_TYPE { SYNCH_IMPL = 1, ASYNCH_IMPL = 2 };
    public enum PIPE_TYPE { SPIPE = 1 };
    public enum COMPRESSION_TYPE { cZ_LZO_1Z = 8 };
    public enum FRAGMENTATION_TYPE { STRING_BASED_FRAGMENTATION = 0 };
    public enum ZEBUS_OPTION_STATE { DISABLE = 0, ENABLE = 1 };
    public enum MEMORY_TYPE { MEMORY_MAP_FILE = 0 };
    public enum READ_WRITE_IMPL_TYPE { SINGLE_WRITER_SINGLE_READER = 1 };
    public enum WRITE_TYPE { WRITE_RECORD = 0 };
    public enum READ_TYPE { READ_RECORD = 0 };
    public enum QUEUE_TYPE { MSMQ = 1 };
    public enum MESSAGE_TYPE { EXPRESS = 1 };
    public enum DESTINATION_TYPE { SINGLE = 1 };
    public enum QUEUE_ACTION { READ = 2 };
    public enum QUEUE_IMPLEMENTATION_TYPE { NUCLEUS_COLLECTOR = 2 };

    /// <summary>
    /// Settings of one bus, handed by value to the native createZebusInstaceUsingStruct. The
    /// field order is the native layout and must stay as it is; strings are passed as char*.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct tagZMIR_ConfigData
    {
        /// <summary>
        /// The tests read COMM_TYPE into this field, with 0 giving SERVER and 1 giving CLIENT.
        /// </summary>
        public COMMTYPE                     m_eCommtype;
        public COMMCHNNEL                   m_eCommChanel;
        public CONCURRENCY_STRATEGY_TYPE    m_eConcurrencyStrategy;
        public CREATION_STRATEGY_TYPE       m_eCreationStrategy;
        public SCHEDULING_STRATEGY_TYPE     m_eSchedulingStrategy;
        /// <summary>
        /// Falls back to UCAST when the INI leaves it unset.
        /// </summary>
        public DGRAM_TYPE                   m_eDgramType;
        public IMPLEMENTATION_TYPE          m_eImplementationType;
        public PIPE_TYPE                    m_ePipeType;
        /// <summary>
        /// Comes from PORT; with no file the tests expect 0, and a client with no PORT fails to
        /// connect.
        /// </summary>
        public int                          m_iPortNo;
        public string                       m_strServerAdd;
        public string                       m_strSourceAdd;
        public string                       m_pchMulticastAdd;
        /// <summary>
        /// A COMPR_TYPE that doesn't parse as a number, such as "abc", leaves the fallback
        /// cZ_LZO_1Z.
        /// </summary>
        public COMPRESSION_TYPE             m_eCompressionType;
        public FRAGMENTATION_TYPE           m_eFragmentationType;
        public ZEBUS_OPTION_STATE           m_bIsCompressionEnabled;
        public ZEBUS_OPTION_STATE           m_bIsPackingAtDispatchEnabled;
        public ZEBUS_OPTION_STATE           m_bIsUnPackingAtRecievalEnabled;
        public int                          m_iPacketSendInterval;
        public int                          m_iPacketCountThreshold;
        public int                          m_iPacketSizeThreshold;
        public int                          m_iSendBufferSize;
        public int                          m_iReceiveBufferSize;
        public int                          m_iKeepAliveSize;
        public ZEBUS_OPTION_STATE           m_bIsNoDelayEnabled;
        public int                          m_iNoDelaySize;
        public int                          m_iClientNo;
        public MEMORY_TYPE                  m_eMemoryType;
        public READ_WRITE_IMPL_TYPE         m_eReadWriteImplType;
        public WRITE_TYPE                   m_eWriteType;
        public READ_TYPE                    m_eReadType;
        public int                          m_iSequenceNo;
        public int                          m_iPriority;
        public QUEUE_TYPE                   m_iQueueCommType;
        public MESSAGE_TYPE                 m_iMsgType;
        public DESTINATION_TYPE             m_iDestinationType;
        public QUEUE_ACTION                 m_iQueueActionValue;
        /// <summary>
        /// A string field left null is marshalled as a null pointer.
        /// </summary>
        public string                       m_pchQueueName;
        public string                       m_pchConnectionName;
        public string                       m_pchSubscriberName;
        /// <summary>
        /// Read from MSG_DESCRIPTOR, with the value trimmed.
        /// </summary>
        public string                       m_pchMessageDescriptor;
        public QUEUE_IMPLEMENTATION_TYPE    m_eQueueImplementationType;
        public UInt32                       m_uiMod;
        public UInt32                       m_uiResult;
        public int                          m_iTCPQueuedImpl;
        /// <summary>
        /// Unsigned, so the tests compare it with 10u, its fallback.
        /// </summary>
        public UInt32                       m_iTCPServerBackLog;
        public int                          m_iACELocalPort;
        public ZEBUS_OPTION_STATE           m_priv_bisKeepAliveEnabled;
        public int                          m_priv_activityLogtype;
    }
}
