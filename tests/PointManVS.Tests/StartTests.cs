using System;
using System.Diagnostics;
using System.IO;
using Android.Accounts;
using Xunit;

namespace PointManVS.Tests
{
    /// <summary>
    /// The start as stubs/AndroidHost drives it, each in a process of its own: MainActivity is
    /// created, resumed, and the first page that the app shows is read from the host's output.
    /// </summary>
    public class StartTests
    {
        private static string StartHost(string szDataFolder)
        {
            ProcessStartInfo oInfo = new ProcessStartInfo("dotnet", "exec \"" + Path.Combine(AppContext.BaseDirectory, "AndroidHost.dll") + "\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            oInfo.Environment["POINTMAN_DATA"] = szDataFolder;
            using (Process oHost = Process.Start(oInfo))
            {
                oHost.ErrorDataReceived += (s, e) => { };
                oHost.BeginErrorReadLine();
                try
                {
                    DateTime dtEnd = DateTime.UtcNow.AddSeconds(60);
                    string szLine;
                    while (DateTime.UtcNow < dtEnd && (szLine = oHost.StandardOutput.ReadLine()) != null)
                    {
                        if (szLine.StartsWith("Page shown: ") && !szLine.Contains("SplashPage"))
                            return szLine;
                    }
                    return null;
                }
                finally
                {
                    oHost.Kill(true);
                }
            }
        }

        [Fact]
        public void WithNoAccountTheAppShowsAddUserPage()
        {
            string szData = Directory.CreateTempSubdirectory("pointman-start-").FullName;
            Assert.StartsWith("Page shown: PointManVS.AddUserPage", StartHost(szData));
        }

        [Fact]
        public void WithALocalAccountTheAppShowsLoginPage()
        {
            // The account is added through this process's account manager, which keeps it in its
            // data folder; the host is started on that folder.
            AccountManager.Get(null).AddAccountExplicitly(new Account("Local\\tester", "com.zenletix.auth.te"), "", null);
            string szData = Directory.GetParent(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath).FullName;
            Assert.StartsWith("Page shown: PointManVS.LoginPage", StartHost(szData));
        }
    }
}
