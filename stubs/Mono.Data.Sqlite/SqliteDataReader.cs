// Stand-in for Mono.Data.Sqlite.SqliteDataReader (Mono's SQLite provider), handing on to
// Microsoft.Data.Sqlite.SqliteDataReader. Mono reads a NULL column as null or 0 where
// Microsoft.Data.Sqlite throws, so the getters do that here.
using MS = Microsoft.Data.Sqlite;

namespace Mono.Data.Sqlite
{
    /// <summary>
    /// Not IDisposable, unlike Mono's, which derives from DbDataReader.
    /// </summary>
    public class SqliteDataReader
    {
        private readonly SqliteConnection m_oConnection;
        private readonly MS.SqliteDataReader m_oInner;

        internal SqliteDataReader(SqliteConnection oConnection, MS.SqliteDataReader oInner)
        {
            m_oConnection = oConnection;
            m_oInner = oInner;
        }

        public bool Read()
        {
            lock (m_oConnection.m_oLock)
            {
                return m_oInner.Read();
            }
        }

        public void Close()
        {
            lock (m_oConnection.m_oLock)
            {
                m_oInner.Close();
            }
        }

        public bool IsDBNull(int nColumn)
        {
            return m_oInner.IsDBNull(nColumn);
        }

        public string GetString(int nColumn)
        {
            return m_oInner.IsDBNull(nColumn) ? null : m_oInner.GetString(nColumn);
        }

        public int GetInt32(int nColumn)
        {
            return m_oInner.IsDBNull(nColumn) ? 0 : m_oInner.GetInt32(nColumn);
        }

        public long GetInt64(int nColumn)
        {
            return m_oInner.IsDBNull(nColumn) ? 0 : m_oInner.GetInt64(nColumn);
        }

        public double GetDouble(int nColumn)
        {
            return m_oInner.IsDBNull(nColumn) ? 0 : m_oInner.GetDouble(nColumn);
        }
    }
}
