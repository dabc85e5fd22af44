using System;
using System.Threading;
using Xamarin.Forms;

namespace PointManVS.utils
{
    /// <summary>
    /// Work run off the UI thread, after Android's AsyncTask: Execute calls OnPreExecute on the
    /// calling thread, then RunInBackground on a thread of its own, then OnPostExecute with its
    /// result on the UI thread. A subclass that takes a callback calls m_oCallbackFn itself,
    /// usually from OnPostExecute.
    /// </summary>
    public abstract class AsyncTask
    {
        /// <summary>
        /// Completion callback: the task and the result of RunInBackground
        /// </summary>
        public delegate void AsyncTask_onComplete(AsyncTask oTask, bool bResult);

        /// <summary>
        /// Callback given to the constructor, or null
        /// </summary>
        protected AsyncTask_onComplete m_oCallbackFn = null;

        /// <summary>
        /// Whether the task was cancelled; long-running work checks it and stops
        /// </summary>
        public bool IsCancelled { get; protected set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AsyncTask()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fnCallback"></param>
        public AsyncTask(AsyncTask_onComplete fnCallback)
        {
            m_oCallbackFn = fnCallback;
        }

        /// <summary>
        /// Starts the task. RunInBackground gets a thread of its own, so a task may run for the
        /// whole session (socket readers) without holding up other work.
        /// </summary>
        public void Execute()
        {
            OnPreExecute();

            Thread oThread = new Thread(() =>
            {
                bool bResult = RunInBackground();
                Device.BeginInvokeOnMainThread(() => OnPostExecute(bResult));
            });
            oThread.IsBackground = true;
            oThread.Name = GetType().Name;
            oThread.Start();
        }

        /// <summary>
        /// Runs on the calling thread before the background work
        /// </summary>
        protected virtual void OnPreExecute()
        {
        }

        /// <summary>
        /// The background work; its result goes to OnPostExecute
        /// </summary>
        /// <returns></returns>
        protected abstract bool RunInBackground();

        /// <summary>
        /// Runs on the UI thread after the background work
        /// </summary>
        /// <param name="bResult"></param>
        protected virtual void OnPostExecute(bool bResult)
        {
        }
    }
}
