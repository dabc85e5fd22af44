using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PointManVS.utils;

namespace PointManVS.model
{
    /// <summary>
    /// First-in, first-out queue of transaction IDs; the synchronized methods lock on this
    /// instance.
    /// </summary>
    public class TransactionLog 
    {
        public const int MODE_NONE = 0;
        public const int MODE_SOFT_OFFLINE = 1;     // do not log static operations so user can work offline downlaoded data
        public const int MODE_HARD_OFFLINE = 2;     // do not log static operations and any searchers so user can work completely offline

        /// <summary>
        /// Set to MODE_SOFT_OFFLINE or MODE_HARD_OFFLINE to suppress logging as described on those
        /// constants.
        /// </summary>
        public int m_nMode = MODE_NONE;

        /// <summary>
        /// Only logged operations update this so static data logs will not update it
        /// </summary>
        public String m_szMapID = "map0";

        protected List<String> m_aLog = new List<string>();

        public TransactionLog()
        {
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void add(String szTxID)
        {
            m_aLog.Add(szTxID);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public String peek()
        {
            // An empty log gives null rather than throwing, and pop relies on that.
            if (m_aLog.Count < 1)
            {
                return null;
            }

            return m_aLog[0];
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public String pop()
        {
            // peek runs under the same instance lock, which is reentrant, so peek and remove
            // happen as one step.
            String szTx = peek();
            if (szTx != null)
            {
                m_aLog.RemoveAt(0);
            }

            return szTx;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public int size()
        {
            return m_aLog.Count;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public String get(int i)
        {
            // Throws for an index outside 0 to size() - 1.
            return m_aLog[i];
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public void clear()
        {
            m_aLog.Clear();
        }

        /// <summary>
        /// Not synchronized; the ID is the current UTC time stamp as a decimal string.
        /// </summary>
        public String nextID()
        {
            long lID = DateTime.UtcNow.ToUTCTimeStamp();
            return lID + "";
        }
    }
}
