using System;
using System.IO;
using System.Text;

namespace PointManVS.db
{
    /// <summary>
    /// Size-capped text log: lines are appended to &lt;dir&gt;/&lt;name&gt;.txt. When a line would take
    /// the file past the cap, the file is moved to &lt;name&gt;.old.txt, replacing the one before,
    /// and a new file is started. Nothing is touched until the first line is written.
    /// </summary>
    public class LogFile
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="nMaxSize">cap of the log file in bytes</param>
        /// <param name="szName">file name without extension</param>
        /// <param name="szDir">folder of the log files; made when missing</param>
        public LogFile(long nMaxSize, string szName, string szDir)
        {
            m_nMaxSize = nMaxSize;
            m_szDir = szDir;
            m_szFile = Path.Combine(szDir, szName + ".txt");
            m_szOldFile = Path.Combine(szDir, szName + ".old.txt");
        }

        /// <summary>
        /// Appends one line
        /// </summary>
        /// <param name="szLine"></param>
        public void Log(string szLine)
        {
            lock (m_oLock)
            {
                byte[] aLine = Encoding.UTF8.GetBytes(szLine + "\n");

                if (m_nSize < 0)
                {
                    Directory.CreateDirectory(m_szDir);
                    m_nSize = File.Exists(m_szFile) ? new FileInfo(m_szFile).Length : 0;
                }

                if (m_nSize > 0 && m_nSize + aLine.Length > m_nMaxSize)
                {
                    File.Move(m_szFile, m_szOldFile, true);
                    m_nSize = 0;
                }

                using (FileStream oStream = new FileStream(m_szFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    oStream.Write(aLine, 0, aLine.Length);
                }

                m_nSize += aLine.Length;
            }
        }

        /// <summary>
        /// Writes the log, the moved-away part first, to szOutFile, replacing it
        /// </summary>
        /// <param name="szOutFile"></param>
        public void CopyLog(string szOutFile)
        {
            lock (m_oLock)
            {
                using (FileStream oOut = File.Create(szOutFile))
                {
                    foreach (string szFile in new string[] { m_szOldFile, m_szFile })
                    {
                        if (File.Exists(szFile))
                        {
                            using (FileStream oIn = new FileStream(szFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                oIn.CopyTo(oOut);
                            }
                        }
                    }
                }
            }
        }

        private long                m_nMaxSize;
        private string              m_szDir;
        private string              m_szFile;
        private string              m_szOldFile;
        // Bytes in m_szFile, -1 until the first line is written
        private long                m_nSize         = -1;
        private readonly object     m_oLock         = new object();
    }
}
