using System;
using System.Collections.Generic;
using System.Threading;

namespace RENBEMEX.Zeus.Collections
{
    /// <summary>
    /// A named queue whose dispatch thread hands each item, in order, to the queue's handler.
    /// Queues are held by name, so one name gives the same queue to every caller until it is
    /// removed.
    /// </summary>
    public class ZeusQueue
    {
        public delegate void ZeusQueueHandlerDelegate(Object obj);

        private static Dictionary<string, ZeusQueue> m_priv_oQueues = new Dictionary<string, ZeusQueue>();

        private string m_priv_strName;
        private ZeusQueueHandlerDelegate m_priv_dHandler;
        private Queue<Object> m_priv_oItems = new Queue<Object>();
        /// <summary>
        /// The running dispatch thread; null while the queue is closed.
        /// </summary>
        private Thread m_priv_oDispatchThread;

        private ZeusQueue(string strName, ZeusQueueHandlerDelegate dHandler)
        {
            m_priv_strName = strName;
            m_priv_dHandler = dHandler;
        }

        /// <summary>
        /// Returns the queue held under this name, or makes one with this handler.
        /// </summary>
        public static ZeusQueue GetQueue(string strName, ZeusQueueHandlerDelegate dHandler)
        {
            lock (m_priv_oQueues)
            {
                ZeusQueue l_oQueue;
                if (!m_priv_oQueues.TryGetValue(strName, out l_oQueue))
                {
                    l_oQueue = new ZeusQueue(strName, dHandler);
                    m_priv_oQueues[strName] = l_oQueue;
                }
                return l_oQueue;
            }
        }

        /// <summary>
        /// A direct bus has no queue and may have no queue name; removing that is a no-op.
        /// </summary>
        public static void RemoveQueue(string strName)
        {
            lock (m_priv_oQueues)
            {
                if (null != strName)
                {
                    m_priv_oQueues.Remove(strName);
                }
            }
        }

        public void Enqueue(Object obj)
        {
            lock (m_priv_oItems)
            {
                m_priv_oItems.Enqueue(obj);
                Monitor.Pulse(m_priv_oItems);
            }
        }

        /// <summary>
        /// Starts the dispatch thread, named after the queue; items that came while the queue was
        /// closed are handed on first.
        /// </summary>
        public void Open()
        {
            lock (m_priv_oItems)
            {
                if (null != m_priv_oDispatchThread)
                {
                    return;
                }
                m_priv_oDispatchThread = new Thread(Dispatch);
                m_priv_oDispatchThread.Name = m_priv_strName;
                m_priv_oDispatchThread.IsBackground = true;
                m_priv_oDispatchThread.Start();
            }
        }

        /// <summary>
        /// Stops the dispatch thread after the item in hand; the rest wait for the next Open.
        /// </summary>
        public void Close()
        {
            Thread l_oDispatchThread;
            lock (m_priv_oItems)
            {
                l_oDispatchThread = m_priv_oDispatchThread;
                m_priv_oDispatchThread = null;
                Monitor.PulseAll(m_priv_oItems);
            }
            // A handler that closes its own queue cannot wait for itself.
            if (null != l_oDispatchThread && Thread.CurrentThread != l_oDispatchThread)
            {
                l_oDispatchThread.Join();
            }
        }

        private void Dispatch()
        {
            while (true)
            {
                Object l_oItem;
                lock (m_priv_oItems)
                {
                    while (Thread.CurrentThread == m_priv_oDispatchThread && 0 == m_priv_oItems.Count)
                    {
                        Monitor.Wait(m_priv_oItems);
                    }
                    if (Thread.CurrentThread != m_priv_oDispatchThread)
                    {
                        return;
                    }
                    l_oItem = m_priv_oItems.Dequeue();
                }
                m_priv_dHandler(l_oItem);
            }
        }
    }
}
