/*
 * Pairs a received message's bytes with the handle of its connection, so both travel through the
 * queue as one item.
 */
using System;

namespace RENBEMEX.Zeus.ZeBusWrapper
{
    class ReceivedDataAndHandle
    {
        public Byte[] m_ByteData;
        public IntPtr m_handle;

        public ReceivedDataAndHandle(Byte[] bytarrMsg, IntPtr handle)
        {
            m_ByteData = bytarrMsg;
            m_handle = handle;
        }
    }
}
