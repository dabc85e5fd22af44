using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace PointManVS.utils
{
    /// <summary>
    /// Settings of a DedicatedThreadPool
    /// </summary>
    public class DedicatedThreadPoolSettings
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="nNumThreads">number of worker threads</param>
        /// <param name="eThreadType">foreground or background threads; background when null</param>
        /// <param name="szName">thread name prefix; the class name when null</param>
        /// <param name="eApartmentState">apartment of the threads; Unknown leaves it unset</param>
        /// <param name="fnExceptionHandler">called with an exception a work item throws; App.e logs it when null</param>
        /// <param name="nThreadMaxStackSize">thread stack size; 0 for the default</param>
        public DedicatedThreadPoolSettings(int nNumThreads, ThreadType? eThreadType = null, string szName = null, ApartmentState eApartmentState = ApartmentState.Unknown, Action<Exception> fnExceptionHandler = null, int nThreadMaxStackSize = 0)
        {
            m_nNumThreads = nNumThreads;
            m_eThreadType = eThreadType ?? ThreadType.Background;
            m_szName = szName ?? "DedicatedThreadPool";
            m_eApartmentState = eApartmentState;
            m_fnExceptionHandler = fnExceptionHandler ?? (e => App.e(m_szName, e));
            m_nThreadMaxStackSize = nThreadMaxStackSize;
        }

        public int                  m_nNumThreads;
        public ThreadType           m_eThreadType;
        public string               m_szName;
        public ApartmentState       m_eApartmentState;
        public Action<Exception>    m_fnExceptionHandler;
        public int                  m_nThreadMaxStackSize;
    }

    /// <summary>
    /// A fixed set of threads of its own that run queued work items in turn, apart from the
    /// .NET thread pool. Dispose lets the threads finish the queued work and end.
    /// </summary>
    public class DedicatedThreadPool : IDisposable
    {
        /// <summary>
        /// Constructor: starts the threads
        /// </summary>
        /// <param name="oSettings"></param>
        public DedicatedThreadPool(DedicatedThreadPoolSettings oSettings)
        {
            m_oSettings = oSettings;

            for (int i = 0; i < oSettings.m_nNumThreads; i++)
            {
                Thread oThread = new Thread(run, oSettings.m_nThreadMaxStackSize);
                oThread.IsBackground = oSettings.m_eThreadType == ThreadType.Background;
                oThread.Name = oSettings.m_szName + "_" + i.ToString();
                if (oSettings.m_eApartmentState != ApartmentState.Unknown)
                {
                    oThread.SetApartmentState(oSettings.m_eApartmentState);
                }

                m_aThreads.Add(oThread);
                oThread.Start();
            }
        }

        /// <summary>
        /// Queues a work item; throws once the pool is disposed
        /// </summary>
        /// <param name="fnWork"></param>
        public void QueueUserWorkItem(Action fnWork)
        {
            m_oQueue.Add(fnWork);
        }

        /// <summary>
        /// Waits up to oTimeout in all for the threads to end. They end only after Dispose, so
        /// before it this waits the whole time.
        /// </summary>
        /// <param name="oTimeout"></param>
        public void WaitForThreadsExit(TimeSpan oTimeout)
        {
            DateTime oEnd = DateTime.UtcNow + oTimeout;

            foreach (Thread oThread in m_aThreads)
            {
                TimeSpan oLeft = oEnd - DateTime.UtcNow;
                oThread.Join(oLeft > TimeSpan.Zero ? oLeft : TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Takes no more work; the threads run what is queued and end
        /// </summary>
        public void Dispose()
        {
            m_oQueue.CompleteAdding();
        }

        /// <summary>
        /// Thread loop: runs work items until the queue is completed and empty
        /// </summary>
        protected void run()
        {
            foreach (Action fnWork in m_oQueue.GetConsumingEnumerable())
            {
                try
                {
                    fnWork();
                }
                catch (Exception e)
                {
                    m_oSettings.m_fnExceptionHandler(e);
                }
            }
        }

        protected DedicatedThreadPoolSettings       m_oSettings;
        protected BlockingCollection<Action>        m_oQueue        = new BlockingCollection<Action>();
        protected List<Thread>                      m_aThreads      = new List<Thread>();
    }
}
