using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace PointManVS.Tests
{
    /// <summary>
    /// The app as a user runs it: stubs/AndroidHost in a process of its own on its own data folder,
    /// its server list pointing at szServerUrl, driven through the host's input commands, its
    /// output read line by line.
    /// </summary>
    public sealed class HostSession : IDisposable
    {
        private readonly Process m_oHost;
        private readonly List<string> m_aLines = new List<string>();
        private int m_nRead;
        private int m_nAnswered;

        public string DataFolder { get; }

        public HostSession(string szServerUrl, string szDataFolder = null)
        {
            DataFolder = szDataFolder ?? Directory.CreateTempSubdirectory("pointman-app-").FullName;
            string szDocuments = Path.Combine(DataFolder, "sdcard", "Documents", "PointMan");
            Directory.CreateDirectory(szDocuments);
            File.WriteAllText(Path.Combine(szDocuments, "settings.txt"), "{\"servers\":[{\"name\":\"Local\",\"url\":\"" + szServerUrl + "\"}]}");

            ProcessStartInfo oInfo = new ProcessStartInfo("dotnet", "exec \"" + Path.Combine(AppContext.BaseDirectory, "AndroidHost.dll") + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            oInfo.Environment["POINTMAN_DATA"] = DataFolder;
            m_oHost = Process.Start(oInfo);
            m_oHost.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_aLines) { m_aLines.Add(e.Data); Monitor.PulseAll(m_aLines); } };
            m_oHost.ErrorDataReceived += (s, e) => { };
            m_oHost.BeginOutputReadLine();
            m_oHost.BeginErrorReadLine();
        }

        /// <summary>
        /// Types one command into the host and returns its answer (for show, the listing). What
        /// the app shows meanwhile is left for Expect.
        /// </summary>
        public string Send(string szCommand)
        {
            m_oHost.StandardInput.WriteLine(szCommand);
            string szAnswer = Expect(ref m_nAnswered, o => !o.StartsWith("Page shown: ") && !o.StartsWith("Popup: ") && !o.StartsWith("Script: ")
                && !o.StartsWith("Intent started: ") && !o.StartsWith("Web page: ") && !o.StartsWith("Data folder: ") && !o.StartsWith("Screen "), 60, "an answer");
            if (szCommand != "show")
                return szAnswer;
            // The listing is one control a line, each starting with '['.
            Thread.Sleep(300);
            lock (m_aLines)
            {
                for (; m_nAnswered < m_aLines.Count && m_aLines[m_nAnswered].StartsWith("["); m_nAnswered++)
                    szAnswer += "\n" + m_aLines[m_nAnswered];
            }
            return szAnswer;
        }

        /// <summary>Taps szText once it is there and enabled, as a user waits for it.</summary>
        public void Tap(string szText) => Retry("tap " + szText, "Tapped.");

        /// <summary>Picks szItem once a picker holds it, as a user waits for the list.</summary>
        public void Pick(string szItem) => Retry("pick " + szItem, "Picked.");

        private void Retry(string szCommand, string szDone)
        {
            DateTime dtEnd = DateTime.UtcNow.AddSeconds(30);
            string szAnswer;
            while ((szAnswer = Send(szCommand)) != szDone && DateTime.UtcNow < dtEnd)
                Thread.Sleep(250);
            if (szAnswer != szDone)
                throw new InvalidOperationException(szAnswer);
        }

        /// <summary>Waits for the next line holding szText, after those already read.</summary>
        public string Expect(string szText, int nSeconds = 60) => Expect(ref m_nRead, o => o.Contains(szText), nSeconds, szText);

        private string Expect(ref int nCursor, Func<string, bool> fnMatch, int nSeconds, string szWhat)
        {
            DateTime dtEnd = DateTime.UtcNow.AddSeconds(nSeconds);
            lock (m_aLines)
            {
                while (true)
                {
                    for (; nCursor < m_aLines.Count; nCursor++)
                    {
                        if (fnMatch(m_aLines[nCursor]))
                            return m_aLines[nCursor++];
                    }
                    TimeSpan oLeft = dtEnd - DateTime.UtcNow;
                    if (oLeft <= TimeSpan.Zero)
                        throw new TimeoutException("No line with " + szWhat + ". Output:\n" + string.Join("\n", m_aLines.TakeLast(40)));
                    Monitor.Wait(m_aLines, oLeft);
                }
            }
        }

        public void Dispose()
        {
            try { m_oHost.Kill(true); } catch (InvalidOperationException) { }
            m_oHost.Dispose();
        }
    }
}
