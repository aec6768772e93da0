/*
 * Wraps a ZebusConnector so that a caller can send bytes or strings over the bus, get incoming
 * messages through one public delegate, and optionally log all traffic to a text file per day. The
 * connector type given to the constructor decides how messages are delivered. For QUEUED, each
 * message the connector reports is wrapped in a ReceivedDataAndHandle and put on a named
 * ZeusQueue, whose callback DequeuedData forwards it. For other types the message is forwarded at
 * once on the thread that reported it. Connect builds the connector, so it must come before any
 * property or write that uses it. Connect also reopens the queue and may open the log, and
 * Disconnect closes the queue, the connector and the log in that order.
 */
using System;
using System.Text;
using RENBEMEX.Zeus.Collections;
using System.Threading;
using RENBEMEX.Zeus.Utilities;
using System.IO;
using System.Globalization;

namespace RENBEMEX.Zeus.ZeBusWrapper
{
    /// <summary>
    /// One instance serves one named bus: its queue name and connector type are fixed at
    /// construction, while the connector behind it is replaced on every Connect.
    /// </summary>
    public class DotNetZebus
    {
        /// <summary>
        /// Same shape as ZebusConnector.ZebusDataHandlerDelegate: the message bytes, plus the
        /// handle of the connection they came from, which can be passed back to Write or
        /// closeConnection.
        /// </summary>
        public delegate void DotNetZebusDataHandlerDelegate(Byte[] bytes, IntPtr handle);
        /// <summary>
        /// Must be set before data arrives: ReceiveAndForwardData invokes it directly, so a null
        /// field throws NullReferenceException on the delivering thread.
        /// </summary>
        public DotNetZebusDataHandlerDelegate DotNetZebusDataHandlerDelegateFunction;

        /// <summary>
        /// Made and opened by the constructor for the QUEUED type only, and opened again by each
        /// successful Connect, so the queue calls act on it when it is non-null; only the queued
        /// path enqueues.
        /// </summary>
        private ZeusQueue m_DataQueue;
        
        /// <summary>
        /// Used in the log file name and returned by Name.
        /// </summary>
        private string m_priv_strDotNetZebusName;
        /// <summary>
        /// Passed to ZeusQueue.GetQueue in the constructor and to ZeusQueue.RemoveQueue in
        /// Disconnect, so both calls refer to the same queue.
        /// </summary>
        private string m_priv_strQueueName;
        /// <summary>
        /// Set by the constructor; Connect chooses the queued or the direct path by this value.
        /// </summary>
        private ZEBUS_CONNECTOR_TYPE m_priv_eZebusConnectorType;
        /// <summary>
        /// Null until the first Connect, which replaces it each time; the properties, writes and
        /// async setters that pass through to it all need a prior Connect.
        /// </summary>
        private ZebusConnector oZebusConnector;
        /// <summary>
        /// Set only from a Connect result and cleared by Disconnect; it gates Disconnect and the
        /// LoggerOn setter.
        /// </summary>
        private bool m_priv_bIsConnected;
        private bool m_priv_bLoggerOn;
        /// <summary>
        /// Opened by the LoggerOn setter and closed by Disconnect or a failed INI Connect; LogData
        /// also locks on it.
        /// </summary>
        private TextWriter m_priv_oLogWriter;
        /// <summary>
        /// Used only to turn byte payloads into log text; bytes above 127 show up as '?'.
        /// </summary>
        private System.Text.ASCIIEncoding m_priv_oASCIIEncoder;

        /// <summary>
        /// This and the other connector pass-throughs throw NullReferenceException before the first
        /// Connect, since oZebusConnector is still null.
        /// </summary>
        public IntPtr ZebusBasic
        {
            get
            {
                return oZebusConnector.ZebusBasic;
            }
        }

        /// <summary>
        /// Handle of the peer whose message the connector received last, or IntPtr.Zero before any
        /// message.
        /// </summary>
        public IntPtr  SocketHandle
        {
            get
            {
                return oZebusConnector.SocketHandle;
            }
        }

        public bool IsConnected
        {
            get
            {
                return m_priv_bIsConnected;
            }
        }

        /// <summary>
        /// Logging can be turned on only while not connected. The writer is opened once and kept
        /// while it stays open. If opening fails, the flag still becomes true, but LogData writes
        /// nothing because the writer is null.
        /// </summary>
        public bool LoggerOn
        {
            get
            {
                return m_priv_bLoggerOn;
            }
            set
            {
                if (value)
                {
                    if (!this.m_priv_bIsConnected)
                    {
                        if (null == m_priv_oLogWriter)
                        {
                            try
                            {
                                // For a bus named Feed the file is Logs\Feed_yyyy_MM_d.log, with
                                // the day unpadded (the fifth of a month ends in _5.log). The path
                                // is relative to the current directory, and if the Logs folder is
                                // missing, the open throws and the catch below ignores it.
                                string l_strLogFileName = string.Format("Logs\\{0}_{1}.log", m_priv_strDotNetZebusName, System.DateTime.Now.ToString("yyyy_MM_d"));
                                // The writer appends to an existing file of the same name, so a
                                // reconnect on the same day keeps the earlier traffic.
                                m_priv_oLogWriter = new StreamWriter(l_strLogFileName, true);
                            }
                            catch (Exception)
                            {

                            }
                        }

                        m_priv_bLoggerOn = true;
                    }
                    else
                    {
                        // While connected the request is refused and logging is switched off.
                        m_priv_bLoggerOn = false;
                    }
                }
                else
                {
                    m_priv_bLoggerOn = false;
                }
            }
        }

        /// <summary>
        /// Text that the native side wrote into the connector's buffer during the latest Connect.
        /// </summary>
        public string ConnectionConfige
        {
            get
            {
                return oZebusConnector.ConnectionConfige;
            }
        }

        /// <summary>
        /// Callback given to ZeusQueue.GetQueue in the constructor. It expects each item to be the
        /// ReceivedDataAndHandle that ReceiveAndEnqueueData put there; any other object makes the
        /// cast throw InvalidCastException.
        /// </summary>
        public void DequeuedData(Object obj)
        {
            ReceivedDataAndHandle l_oDequedData = (ReceivedDataAndHandle)obj;
            ReceiveAndForwardData(l_oDequedData.m_ByteData, l_oDequedData.m_handle);
        }

        public DotNetZebus(string strDotNetZebusName, string strQueueName, ZEBUS_CONNECTOR_TYPE eZebusConnectorType)
        {
            this.m_priv_bIsConnected = false;
            this.m_priv_bLoggerOn = false;
            this.m_priv_strDotNetZebusName = strDotNetZebusName;
            this.m_priv_strQueueName = strQueueName;
            this.m_priv_eZebusConnectorType = eZebusConnectorType;
            this.m_priv_oASCIIEncoder = new System.Text.ASCIIEncoding();
            // Only QUEUED buses get a queue; for other types m_DataQueue stays null and
            // StartQueueThread and StopQueueThread do nothing.
            if (ZEBUS_CONNECTOR_TYPE.QUEUED == eZebusConnectorType)
            {
                m_DataQueue = ZeusQueue.GetQueue(strQueueName, DequeuedData);
                m_DataQueue.Open();
            }
        }

        /// <summary>
        /// Runs Disconnect when the object is collected; Disconnect does nothing unless the bus is
        /// still connected.
        /// </summary>
        ~DotNetZebus()
        {
            Disconnect();
        }

        public string Name
        {
            get
            {
                return m_priv_strDotNetZebusName;
            }
        }

        public ZEBUS_CONNECTOR_TYPE ZebusConnectorType
        {
            get
            {
                return m_priv_eZebusConnectorType;
            }
        }

        /// <summary>
        /// Each entry holds a US English timestamp, the text, and the current thread's id and name.
        /// Nothing is written unless both the flag and the writer are set.
        /// </summary>
        private void LogData(string strData)
        {
            if (m_priv_bLoggerOn && null != m_priv_oLogWriter)
            {
                try
                {
                    // Locking on the writer keeps entries whole when sends from the caller and
                    // receive callbacks log at the same time; Flush after each entry puts it on
                    // disk at once.
                    lock (m_priv_oLogWriter)
                    {
                        // The hh:mm:ss.f pattern gives 12-hour time with tenths of a second and no
                        // AM/PM part, e.g. "Mon 5 Mar  01:02:03.4".
                        m_priv_oLogWriter.WriteLine(System.DateTime.Now.ToString("ddd d MMM  hh:mm:ss.f", 
                            System.Globalization.CultureInfo.CreateSpecificCulture("en-US")) + "\r\n" + strData
                            + "\r\n\tThread ID: "
                            + Thread.CurrentThread.ManagedThreadId.ToString() + " Thread Name: " + Thread.CurrentThread.Name);
                        m_priv_oLogWriter.Flush();
                        
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Forward path, used directly as the connector's handler for non-queued buses and through
        /// DequeuedData for queued ones. The caller's delegate runs before the log write, so a
        /// handler that throws leaves that message out of the log.
        /// </summary>
        private void ReceiveAndForwardData(Byte[] bytarrMsg, IntPtr handle)
        {
            this.DotNetZebusDataHandlerDelegateFunction(bytarrMsg, handle);
            LogData("Data to caller application: " + m_priv_oASCIIEncoder.GetString(bytarrMsg));
        }

        /// <summary>
        /// Handler for QUEUED buses: it returns once the message is enqueued and logged, without
        /// calling the caller's delegate.
        /// </summary>
        private void ReceiveAndEnqueueData(Byte[] bytarrMsg, IntPtr handle)
        {
            ReceivedDataAndHandle l_oReceivedData = new ReceivedDataAndHandle(bytarrMsg, handle);
            m_DataQueue.Enqueue(l_oReceivedData);
            LogData("Enqueue Data: " + m_priv_oASCIIEncoder.GetString(bytarrMsg));
        }

        /// <summary>
        /// Reads LOGGER from the section and sets logging first. It then replaces the connector and
        /// sets the handler for this bus type before the native connect, which passes the
        /// connector's callback on.
        /// </summary>
        public bool Connect(string strINIFileName, string strSectionName, int iPurgeQueue)
        {
            bool l_bRetVal = false;

            IniFile oPort_Configs = new IniFile(strINIFileName);
            string l_strLogger = oPort_Configs.GetString(strSectionName, "LOGGER", "OFF");
            // LOGGER defaults to OFF and is compared case-insensitively. This runs while
            // m_priv_bIsConnected still holds the previous result, so on a bus that is already
            // connected the setter turns logging off even when LOGGER is ON.
            if ("ON" == l_strLogger.ToUpper())
            {
                this.LoggerOn = true;
            }
            else
            {
                this.LoggerOn = false;
            }

            // Each Connect builds a new connector; any earlier one is disconnected first, so that
            // its connections are not left open until its finalizer runs.
            if (null != oZebusConnector)
                oZebusConnector.Disconnect();
            oZebusConnector = new ZebusConnector();
            if (ZEBUS_CONNECTOR_TYPE.QUEUED == m_priv_eZebusConnectorType)
                oZebusConnector.ZebusDataHandlerDelegateFunction = new ZebusConnector.ZebusDataHandlerDelegate(ReceiveAndEnqueueData);
            else
                oZebusConnector.ZebusDataHandlerDelegateFunction = new ZebusConnector.ZebusDataHandlerDelegate(ReceiveAndForwardData);
            // iPurgeQueue goes through unchanged; the two-argument overload passes 0.
            l_bRetVal = oZebusConnector.Connect(strINIFileName, strSectionName, iPurgeQueue);

            if (!l_bRetVal)
            {
                // On failure the queue is closed so that no dispatch thread stays open for a bus
                // that never connected; a later successful Connect opens it again. So is the log
                // file that LOGGER opened, since Disconnect skips a bus that is not connected.
                StopQueueThread();
                if (null != m_priv_oLogWriter)
                {
                    m_priv_oLogWriter.Close();
                    m_priv_oLogWriter = null;
                }
            }
            else
            {
                // Reopens the queue on every success, including reconnects after a Disconnect.
                StartQueueThread();
            }
            // The flag changes only after the queue and log handling above, so during that
            // handling it still shows the previous state.
            this.m_priv_bIsConnected = l_bRetVal;
            return l_bRetVal;
        }

        public bool Connect(string strINIFileName, string strSectionName)
        {
            return Connect(strINIFileName, strSectionName, 0);
        }

        public bool Connect(tagZMIR_ConfigData otagZMIR_ConfigData)
        {
            return Connect(otagZMIR_ConfigData, 0);
        }

        /// <summary>
        /// Works like the INI overload but reads no LOGGER key: the logging state stays as it is,
        /// and a failure closes only the queue, not the log writer.
        /// </summary>
        public bool Connect(tagZMIR_ConfigData otagZMIR_ConfigData, Int32 iPurgeQueue)
        {
            bool l_bRetVal = false;

            if (null != oZebusConnector)
                oZebusConnector.Disconnect();
            oZebusConnector = new ZebusConnector();
            if (ZEBUS_CONNECTOR_TYPE.QUEUED == m_priv_eZebusConnectorType)
                oZebusConnector.ZebusDataHandlerDelegateFunction = new ZebusConnector.ZebusDataHandlerDelegate(ReceiveAndEnqueueData);
            else
                oZebusConnector.ZebusDataHandlerDelegateFunction = new ZebusConnector.ZebusDataHandlerDelegate(ReceiveAndForwardData);
            l_bRetVal = oZebusConnector.Connect(otagZMIR_ConfigData, iPurgeQueue);

            if (!l_bRetVal)
            {
                StopQueueThread();
            }
            else
            {
                StartQueueThread();
            }
            this.m_priv_bIsConnected = l_bRetVal;
            return l_bRetVal;
        }

        /// <summary>
        /// Returns -1 without doing anything when not connected; otherwise it returns the
        /// connector's result. Steps, in order: close the queue, disconnect the native instance,
        /// remove the named queue, then flush and close the log.
        /// </summary>
        public Int32 Disconnect()
        {
            int l_iRetval = -1;
            if (m_priv_bIsConnected)
            {
                // An exception from any step is swallowed and the steps after it are skipped; the
                // flags are cleared in both paths.
                try
                {
                    StopQueueThread();
                    l_iRetval = oZebusConnector.Disconnect();
                    ZeusQueue.RemoveQueue(m_priv_strQueueName);

                    if (null != m_priv_oLogWriter)
                    {
                        m_priv_oLogWriter.Flush();
                        m_priv_oLogWriter.Close();
                        m_priv_oLogWriter = null;
                    }
                }
                catch (Exception)
                {
                    m_priv_bIsConnected = false;
                    m_priv_bLoggerOn = false;
                }
                m_priv_bIsConnected = false;
                m_priv_bLoggerOn = false;
            }
            return l_iRetval;
        }

        /// <summary>
        /// Closes one peer connection of the current native instance; CloseSocket below closes a
        /// handle without going through the instance.
        /// </summary>
        public Int32 closeConnection(IntPtr handle)
        {
            return oZebusConnector.closeConnection(handle);
        }

        /// <summary>
        /// Public, so a caller can pause queued delivery and Connect can close the queue on
        /// failure.
        /// </summary>
        public void StopQueueThread()
        {
            if (null != m_DataQueue)
            {
                m_DataQueue.Close();
            }
        }

        /// <summary>
        /// Opens the same queue object again; Connect calls it after every success.
        /// </summary>
        public void StartQueueThread()
        {
            if (null != m_DataQueue)
            {
                m_DataQueue.Open();
            }
        }

        /// <summary>
        /// Each Write logs the outgoing data before sending it, so a failed send is still logged;
        /// the connector's return value comes back unchanged.
        /// </summary>
        public Int32 Write(Byte[] buffer, IntPtr handle)
        {
            LogData("Write: " + m_priv_oASCIIEncoder.GetString(buffer));
            return oZebusConnector.Write(buffer, handle);
        }

        public Int32 Write(String strData, IntPtr handle)
        {
            LogData("Write: " + strData);
            return oZebusConnector.Write(strData, handle);
        }

        /// <summary>
        /// The unicastAdd overloads pick the peer by an address string instead of a connection
        /// handle.
        /// </summary>
        public Int32 Write(Byte[] buffer, string unicastAdd)
        {
            LogData("Write: " + m_priv_oASCIIEncoder.GetString(buffer));
            return oZebusConnector.Write(buffer, unicastAdd);
        }

        public Int32 Write(String strData, string unicastAdd)
        {
            LogData("Write: " + strData);
            return oZebusConnector.Write(strData, unicastAdd);
        }

        /// <summary>
        /// WriteAll sends without a handle or address, passing only the buffer to the connector.
        /// </summary>
        public Int32 WriteAll(Byte[] buffer)
        {
            LogData("WriteAll: " + m_priv_oASCIIEncoder.GetString(buffer));
            return oZebusConnector.WriteAll(buffer);
        }

        public Int32 WriteAll(String strData)
        {
            LogData("WriteAll: " + strData);
            return oZebusConnector.WriteAll(strData);
        }        

        /// <summary>
        /// fpCallback is a raw function pointer separate from the connector's own read callback;
        /// the caller must keep its delegate alive while it stays subscribed.
        /// </summary>
        public Int32 SetAsynchRead(IntPtr fpCallback, bool isSubscribe)
        {
            return oZebusConnector.SetAsynchRead(fpCallback, isSubscribe);
        }

        public Int32 SetAsynchWrite(IntPtr fpCallback, bool isSubscribe)
        {
            return oZebusConnector.SetAsynchWrite(fpCallback, isSubscribe);
        }
        
        /// <summary>
        /// Needs only the handle, but still goes through oZebusConnector, so a Connect must have
        /// happened first.
        /// </summary>
        public Int32 CloseSocket(IntPtr handle)
        {
            return oZebusConnector.CloseSocket(handle);
        }
    }
}
