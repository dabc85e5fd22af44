// Stand-in for Mono.Data.Sqlite.SqliteConnection (Mono's SQLite provider), handing on to
// Microsoft.Data.Sqlite.SqliteConnection. As in Mono, a transaction taken on the connection holds
// every command run on it, including commands created before BeginTransaction.
using System.Data.Common;
using MS = Microsoft.Data.Sqlite;

namespace Mono.Data.Sqlite
{
    public class SqliteConnection
    {
        internal readonly MS.SqliteConnection m_oInner;
        internal SqliteTransaction m_oTransaction;
        // One connection is shared by several threads (Serialized); Microsoft's objects are not
        // thread-safe, so the adapter runs one call at a time.
        internal readonly object m_oLock = new object();

        /// <summary>
        /// Takes Mono's connection string ("Data Source=file;Version=3"): keys that
        /// Microsoft.Data.Sqlite does not know are dropped. Connections are not pooled, as in Mono,
        /// so Close releases the file.
        /// </summary>
        public SqliteConnection(string szConnectionString)
        {
            DbConnectionStringBuilder oMono = new DbConnectionStringBuilder();
            oMono.ConnectionString = szConnectionString;
            MS.SqliteConnectionStringBuilder oBuilder = new MS.SqliteConnectionStringBuilder();
            oBuilder.Pooling = false;
            foreach (string szKey in oMono.Keys)
            {
                if (oBuilder.ContainsKey(szKey))
                {
                    oBuilder[szKey] = oMono[szKey];
                }
            }
            m_oInner = new MS.SqliteConnection(oBuilder.ToString());
        }

        /// <summary>
        /// Mono selects SQLite's threading mode here. The bundled SQLite is built serialized, so
        /// there is nothing to set.
        /// </summary>
        public static void SetConfig(SQLiteConfig eConfig)
        {
        }

        public void Open()
        {
            m_oInner.Open();
        }

        public void Close()
        {
            lock (m_oLock)
            {
                m_oTransaction = null;
                m_oInner.Close();
            }
        }

        public SqliteCommand CreateCommand()
        {
            lock (m_oLock)
            {
                return new SqliteCommand(this, m_oInner.CreateCommand());
            }
        }

        public SqliteTransaction BeginTransaction()
        {
            lock (m_oLock)
            {
                m_oTransaction = new SqliteTransaction(this, m_oInner.BeginTransaction());
                return m_oTransaction;
            }
        }
    }
}
