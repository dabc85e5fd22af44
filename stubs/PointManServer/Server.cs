// Stand-in for the app's server (none can be had here): a small working replacement on
// HttpListener, serving http://localhost:<port>/api/ (and the shop page at /shop/). It keeps its
// data in a folder (DataStore), stores what is posted and answers what is stored, for the routes
// the client calls. Renderers behind it get plain answers (a blank tile), its licence route always
// refuses and its shop sells nothing. The routes live in a table that the partial files fill
// (Server.Accounts.cs, Server.Maps.cs, Server.Files.cs, Server.Forms.cs, Server.Search.cs,
// Server.Notifications.cs, and the "AWS" mode's Server.Aws.cs and Server.Dictionaries.cs); a later
// route is one AddRoute call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;

namespace PointManServer
{
    /// <summary>
    /// The server. Create it with a port (0 picks a free one) and a data folder (null: the
    /// default, DefaultDataDir), Start it, read BaseUrl, Stop or Dispose it. What it prints (each
    /// request, each mail it "sends") goes to Log; each mail also raises MailSent.
    /// </summary>
    public partial class Server : IDisposable
    {
        public delegate void RouteHandler(ServerRequest oRequest);

        /// <summary>
        /// One entry of the route table: a method (null: any), a path of segments matched without
        /// regard to case, where "{name}" takes any one segment, and whether it needs a session.
        /// </summary>
        private class Route
        {
            public string m_szMethod;
            public string[] m_aSegments;
            public bool m_bAuth;
            public RouteHandler m_fnHandler;
        }

        private readonly List<Route> m_aRoutes = new List<Route>();
        private readonly object m_oLock = new object();
        private readonly DataStore m_oStore;
        private HttpListener m_oListener;
        private Thread m_oThread;
        private int m_nPort;

        /// <summary>Where the console lines go (requests, mails). Console.Out by default.</summary>
        public TextWriter Log = Console.Out;

        /// <summary>Raised for each mail the server "sends": to, subject, body.</summary>
        public event Action<string, string, string> MailSent;

        public Server(int nPort, string szDataDir)
        {
            m_nPort = nPort;
            m_oStore = new DataStore(szDataDir ?? DefaultDataDir());
            AddAccountRoutes();
            AddMapRoutes();
            AddFileRoutes();
            AddFormRoutes();
            AddSearchRoutes();
            AddNotificationRoutes();
            AddAwsRoutes();
            AddDictionaryRoutes();
        }

        /// <summary>
        /// The default data folder, beside the app's other data: $POINTMAN_DATA/server, else
        /// ~/.pointman/server.
        /// </summary>
        public static string DefaultDataDir()
        {
            string szData = Environment.GetEnvironmentVariable("POINTMAN_DATA");
            if (string.IsNullOrEmpty(szData))
            {
                szData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pointman");
            }
            return Path.Combine(szData, "server");
        }

        public int Port
        {
            get { return m_nPort; }
        }

        /// <summary>The API base the app is given, e.g. http://localhost:8080/api/.</summary>
        public string BaseUrl
        {
            get { return "http://localhost:" + m_nPort + "/api/"; }
        }

        public string DataDir
        {
            get { return m_oStore.Dir; }
        }

        /// <summary>
        /// Seeds an empty data folder from seed/ beside the program, then starts listening.
        /// </summary>
        public void Start()
        {
            if (m_oStore.IsEmpty())
            {
                string szSeed = Path.Combine(AppContext.BaseDirectory, "seed");
                if (!Directory.Exists(szSeed))
                {
                    szSeed = Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "seed");
                }
                m_oStore.CopyFrom(szSeed);
            }
            if (m_nPort == 0)
            {
                TcpListener oProbe = new TcpListener(IPAddress.Loopback, 0);
                oProbe.Start();
                m_nPort = ((IPEndPoint)oProbe.LocalEndpoint).Port;
                oProbe.Stop();
            }
            m_oListener = new HttpListener();
            m_oListener.Prefixes.Add("http://localhost:" + m_nPort + "/");
            m_oListener.Prefixes.Add("http://127.0.0.1:" + m_nPort + "/");
            m_oListener.Start();
            m_oThread = new Thread(Listen);
            m_oThread.IsBackground = true;
            m_oThread.Start();
        }

        public void Stop()
        {
            if (m_oListener != null)
            {
                m_oListener.Close();
                m_oListener = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Adds a route. szPath is from the host root ("api/geo/maps/{mapId}", "shop"); szMethod
        /// null takes any method; bAuth routes answer 401 authError without a known session.
        /// </summary>
        public void AddRoute(string szMethod, string szPath, bool bAuth, RouteHandler fnHandler)
        {
            m_aRoutes.Add(new Route
            {
                m_szMethod = szMethod,
                m_aSegments = szPath.Split('/', StringSplitOptions.RemoveEmptyEntries),
                m_bAuth = bAuth,
                m_fnHandler = fnHandler
            });
        }

        private void Listen()
        {
            HttpListener oListener = m_oListener;
            while (oListener.IsListening)
            {
                HttpListenerContext oContext;
                try
                {
                    oContext = oListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // A thread of its own, so that a busy thread pool (as in a test process) does not
                // hold requests back.
                new Thread(() => Handle(oContext)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Finds the route, knows the session's user, runs the handler (one request at a time, so
        /// the data files are not written twice at once) and logs the request.
        /// </summary>
        private void Handle(HttpListenerContext oContext)
        {
            ServerRequest oRequest = new ServerRequest(oContext);
            lock (m_oLock)
            {
                try
                {
                    Route oRoute = FindRoute(oRequest);
                    if (oRequest.m_szSessionID.Length > 0)
                    {
                        JsonObject oSession = m_oStore.ReadObject("sessions.json")[oRequest.m_szSessionID] as JsonObject;
                        oRequest.m_szUser = oSession?["user"]?.GetValue<string>();
                    }
                    if (oRoute == null)
                    {
                        oRequest.Error(404, "notFound", "No such route: " + oRequest.Path);
                    }
                    else if (oRoute.m_bAuth && oRequest.m_szUser == null)
                    {
                        oRequest.Error(401, "authError", "Invalid Credentials");
                    }
                    else
                    {
                        oRoute.m_fnHandler(oRequest);
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        oRequest.Error(500, "backendError", e.Message);
                    }
                    catch (Exception)
                    {
                    }
                }
                Log.WriteLine(oRequest.Method + " " + oContext.Request.Url.PathAndQuery + " -> " + oRequest.m_nStatus
                    + (oRequest.m_szUser != null ? " (" + oRequest.m_szUser + ")" : ""));
            }
        }

        private Route FindRoute(ServerRequest oRequest)
        {
            string[] aSegments = oRequest.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (Route oRoute in m_aRoutes)
            {
                if (oRoute.m_aSegments.Length != aSegments.Length)
                {
                    continue;
                }
                if (oRoute.m_szMethod != null && !oRoute.m_szMethod.Equals(oRequest.Method, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                bool bMatch = true;
                oRequest.PathParams.Clear();
                for (int i = 0; i < aSegments.Length && bMatch; i++)
                {
                    string szPattern = oRoute.m_aSegments[i];
                    if (szPattern.StartsWith("{") && szPattern.EndsWith("}"))
                    {
                        oRequest.PathParams[szPattern.Substring(1, szPattern.Length - 2)] = Uri.UnescapeDataString(aSegments[i]);
                    }
                    else
                    {
                        bMatch = szPattern.Equals(aSegments[i], StringComparison.OrdinalIgnoreCase);
                    }
                }
                if (bMatch)
                {
                    return oRoute;
                }
            }
            return null;
        }

        /// <summary>
        /// "Sends" a mail: appends it to outbox.txt in the data folder, prints it and raises
        /// MailSent.
        /// </summary>
        private void SendMail(string szTo, string szSubject, string szBody)
        {
            string szMail = "To: " + szTo + "\nDate: " + DateTime.UtcNow.ToString("u") + "\nSubject: " + szSubject + "\n\n" + szBody + "\n\n";
            m_oStore.Append(szMail, "outbox.txt");
            Log.WriteLine("Mail to " + szTo + ": " + szSubject + " | " + szBody);
            MailSent?.Invoke(szTo, szSubject, szBody);
        }
    }
}
