/*
 * Owns one native bus instance through ZeBus_PInvoke and turns its read callback into a call on a
 * managed delegate with a copied byte array. The constructor builds the callback delegate and its
 * function pointer once. Each Connect first disconnects any current instance, then creates a new
 * one with that pointer and a fresh 2048-character buffer that the native side fills with
 * connection text. Writes and most other calls use the stored instance pointer, and string writes
 * are ASCII-encoded first. The administration methods at the end take the instance pointer as an
 * argument instead.
 */
using System;
using System.Text;
using RENBEMEX.Zeus.Utilities;
using System.Runtime.InteropServices;

namespace RENBEMEX.Zeus.ZeBusWrapper
{
    /// <summary>
    /// Provides a .Net interface for the C++ nucleus class via PInvoke.  
    /// </summary>
    public class ZebusConnector
    {
        /// <summary>
        /// Native instance from the last Connect; IntPtr.Zero before connecting, after a failed
        /// connect and after Disconnect.
        /// </summary>
        private IntPtr                              m_priv_poZebus;
        /// <summary>
        /// Set by asynch_Read to the handle of the latest message and exposed as SocketHandle.
        /// </summary>
        private IntPtr                              m_priv_poSocketHandle;
        /// <summary>
        /// The callback uses Cdecl, unlike the StdCall imports; the attribute sets the calling
        /// convention of the function pointer made from this delegate.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int CallbackAsynchReadDelegate (IntPtr pchBuffer, UInt32 len, IntPtr handle);
        public delegate void ZebusDataHandlerDelegate(Byte[] bytes, IntPtr handle);
        /// <summary>
        /// Set by DotNetZebus before Connect; asynch_Read calls it without a null check.
        /// </summary>
        public ZebusDataHandlerDelegate ZebusDataHandlerDelegateFunction;
        /// <summary>
        /// Keeping the delegate in a field keeps it alive as long as this object. The native side
        /// holds only the raw pointer, which would be left dangling if the delegate were collected.
        /// </summary>
        CallbackAsynchReadDelegate                  m_priv_dReadCallback;
        private IntPtr                              m_privFunctionPointer;
        private bool                                m_priv_bIsConnected;
        private System.Text.ASCIIEncoding           m_priv_oASCIIEncoder;
        /// <summary>
        /// Replaced in the constructor and in each Connect, so ConnectionConfige returns only the
        /// text from the latest connect.
        /// </summary>
        private StringBuilder                       m_priv_strConnectionConfige = new StringBuilder(2048);

        /*
         * Construct and Destructor
         */

        public ZebusConnector()
        {
            m_priv_poZebus = IntPtr.Zero;
            m_priv_poSocketHandle = IntPtr.Zero;
            m_priv_dReadCallback = new CallbackAsynchReadDelegate(this.asynch_Read);
            // The pointer is made once per connector and handed to every Connect, so each native
            // instance calls back into this same object.
            this.m_privFunctionPointer = Marshal.GetFunctionPointerForDelegate(this.m_priv_dReadCallback);
            this.m_priv_bIsConnected = false;
            m_priv_oASCIIEncoder = new ASCIIEncoding();
            m_priv_strConnectionConfige = new StringBuilder(2048);
        }

        ~ZebusConnector()
        {
            // Disconnect makes no native call unless this object is still connected with a
            // non-zero pointer.
            Disconnect();
        }        

        /*
         * Zebus Internal Property Accessor/Mutator
         */

        public IntPtr ZebusBasic
        {
            get 
            { 
                return m_priv_poZebus; 
            }
        }

        public IntPtr SocketHandle
        {
            get
            {
                return m_priv_poSocketHandle;
            }
        }

        public bool IsConnected
        {
            get
            {
                return m_priv_bIsConnected;
            }
        }

        public String ConnectionConfige
        {
            get
            {
                return m_priv_strConnectionConfige.ToString();
            }
        }

        public bool Connect(string strINIFileName, string strSectionName, Int32 iPurgeQueue)
        {
            bool l_bRetVal = false;
            // An instance from an earlier Connect is disconnected first, so it is not left running.
            Disconnect();
            m_priv_strConnectionConfige = new StringBuilder(2048);
            // This overload passes null as the multicast section name.
            m_priv_poZebus = ZeBus_PInvoke.createZebusInstance(strINIFileName, strSectionName, this.m_privFunctionPointer, m_priv_strConnectionConfige, iPurgeQueue, null);
            // Success is judged only by a non-zero instance pointer.
            l_bRetVal = IntPtr.Zero != m_priv_poZebus;
            this.m_priv_bIsConnected = l_bRetVal;
            return l_bRetVal;
        }

        /// <summary>
        /// Same as the three-argument form, but passes strMCSectionName to the native create
        /// instead of null.
        /// </summary>
        public bool Connect(string strINIFileName, string strSectionName, string strMCSectionName, Int32 iPurgeQueue)
        {
            bool l_bRetVal = false;
            Disconnect();
            m_priv_strConnectionConfige = new StringBuilder(2048);
            m_priv_poZebus = ZeBus_PInvoke.createZebusInstance(strINIFileName, strSectionName, this.m_privFunctionPointer, m_priv_strConnectionConfige, iPurgeQueue, strMCSectionName);
            l_bRetVal = IntPtr.Zero != m_priv_poZebus;
            this.m_priv_bIsConnected = l_bRetVal;
            return l_bRetVal;
        }

        /// <summary>
        /// Struct form: the configuration comes from tagZMIR_ConfigData, e.g. as built by
        /// ZeBus_PInvoke.GetConfigData.
        /// </summary>
        public bool Connect(tagZMIR_ConfigData otagZMIR_ConfigData, int iPurgeQueue)
        {
            bool l_bRetVal = false;
            Disconnect();
            m_priv_strConnectionConfige = new StringBuilder(2048);
            m_priv_poZebus = ZeBus_PInvoke.createZebusInstance(otagZMIR_ConfigData, this.m_privFunctionPointer, m_priv_strConnectionConfige, iPurgeQueue);
            l_bRetVal = IntPtr.Zero != m_priv_poZebus;
            this.m_priv_bIsConnected = l_bRetVal;
            return l_bRetVal;
        }

        /// <summary>
        /// Returns -1 without a native call when not connected or when the pointer is zero.
        /// Otherwise it returns the native result and clears both fields, so a repeat call returns
        /// -1.
        /// </summary>
        public Int32 Disconnect()
        {
            int l_iRetval = -1;
            if (m_priv_bIsConnected && (m_priv_poZebus != IntPtr.Zero))
            {
                l_iRetval = ZeBus_PInvoke.disconnect(m_priv_poZebus);
                m_priv_bIsConnected = false;

                m_priv_poZebus = IntPtr.Zero;
            }
            return l_iRetval;
        }

        /*
         * Zebus Internal Read/Write Synchronous Interface
         */
        public Int32 Write(Byte[] buffer, IntPtr handle)
        {
            // buffer.Length is sent as len, so the whole array goes out; a null buffer throws
            // NullReferenceException before the native call.
            return ZeBus_PInvoke.write(m_priv_poZebus, buffer, (UInt32)buffer.Length, handle);
        }

        public Int32 Write(String strData, IntPtr handle)
        {
            // ASCII encoding replaces each non-ASCII character with '?', so "né" is sent as the
            // two bytes 0x6E 0x3F.
            return Write(m_priv_oASCIIEncoder.GetBytes(strData), handle);
        }

        public Int32 Write(Byte[] buffer, string unicastAdd)
        {
            return ZeBus_PInvoke.write(m_priv_poZebus, buffer, (UInt32)buffer.Length, unicastAdd);
        }

        public Int32 Write(String strData, string unicastAdd)
        {
            return Write(m_priv_oASCIIEncoder.GetBytes(strData), unicastAdd);
        }

        public Int32 WriteAll(Byte[] buffer)
        {
            // The same length rule applies as in Write: all of buffer is sent.
            return ZeBus_PInvoke.writeAll(m_priv_poZebus, buffer, (UInt32)buffer.Length);
        }

        public Int32 WriteAll(String strData)
        {
            return WriteAll(m_priv_oASCIIEncoder.GetBytes(strData));
        }

        public Int32 closeConnection(IntPtr handle)
        {
            // Uses the stored instance, so it acts on the connection set of the latest Connect.
            return ZeBus_PInvoke.closeConnection(m_priv_poZebus, handle);
        }

        /*
         * Zebus Internal Asynchronous Callback Handlers
         */
        /* Callback function has to take follwing to take parameters.
           Starting address of the byte array to be read, size of the bytearray to be read and the foriegn host handle */
        int asynch_Read(IntPtr pchBuffer, UInt32 len, IntPtr handle)
        {
            // Runs when the native side calls the function pointer; len is the byte count at
            // pchBuffer and handle identifies the sender.
            Byte[] l_bytarrMsg = new Byte[(int)len];
            // Recorded before the handler runs, so SocketHandle already shows the sender while the
            // handler executes.
            this.m_priv_poSocketHandle = handle;

            // With len 0 the copy is skipped and the handler still gets called, with an empty
            // array.
            if (0 != len)
            {
                // Copying into a managed array lets the handler keep the data after the callback
                // returns, without relying on the native buffer.
                Marshal.Copy(pchBuffer, l_bytarrMsg, 0, (int)len);
            }

            this.ZebusDataHandlerDelegateFunction(l_bytarrMsg, handle);
            // Reports back to the native side the byte count it was given.
            return (int)len;
        }

        public Int32 SetAsynchRead(IntPtr fpCallback, bool isSubscribe)
        {
            // The read and write subscriptions act on the stored instance; the callback passed
            // here is separate from the one given at connect.
            return ZeBus_PInvoke.setAsynchRead(m_priv_poZebus, fpCallback, isSubscribe);
        }

        public Int32 SetAsynchWrite(IntPtr fpCallback, bool isSubscribe)
        {
            return ZeBus_PInvoke.setAsynchWrite(m_priv_poZebus, fpCallback, isSubscribe);
        }

        public Int32 CloseSocket (IntPtr handle)
        {
            // Needs no instance, so it works even when the connector is not connected.
            return ZeBus_PInvoke.closeSocket (handle);
        }    

        /*
         * Zebus Internal Administration Methods
         */
        public Int32 RemoveMessage(IntPtr pZebusInstance, String sHopId, String sUnitId, Int32 iForkId)
        {
            // These administration methods take the instance as a parameter; passing ZebusBasic
            // makes them act on this connector's own instance.
            return ZeBus_PInvoke.RemoveMessage(pZebusInstance, sHopId, sUnitId, iForkId);
        }

        public Int32 Restart(IntPtr pZebusInstance, UInt32 ulMod, UInt32 ulResult)
        {
            return ZeBus_PInvoke.Restart(pZebusInstance, ulMod, ulResult);
        }

        public Int32 MoveNext(IntPtr pZebusInstance)
        {
            return ZeBus_PInvoke.MoveNext(pZebusInstance);
        }

        public Int32 PurgeQueue(IntPtr pZebusInstance)
        {
            return ZeBus_PInvoke.PurgeQueue(pZebusInstance);
        }

        public Int32 SetPriority(IntPtr pZebusInstance, Int32 iPriority)
        {
            return ZeBus_PInvoke.SetPriority(pZebusInstance, iPriority);
        }
    }
}
