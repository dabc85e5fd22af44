// Stand-in for Mono.Data.Sqlite.SqliteTransaction (Mono's SQLite provider), handing on to
// Microsoft.Data.Sqlite.SqliteTransaction. Disposing it without Commit rolls back.
using System;
using MS = Microsoft.Data.Sqlite;

namespace Mono.Data.Sqlite
{
    public class SqliteTransaction : IDisposable
    {
        private readonly SqliteConnection m_oConnection;
        internal readonly MS.SqliteTransaction m_oInner;

        internal SqliteTransaction(SqliteConnection oConnection, MS.SqliteTransaction oInner)
        {
            m_oConnection = oConnection;
            m_oInner = oInner;
        }

        public void Commit()
        {
            lock (m_oConnection.m_oLock)
            {
                m_oInner.Commit();
                End();
            }
        }

        public void Dispose()
        {
            lock (m_oConnection.m_oLock)
            {
                m_oInner.Dispose();
                End();
            }
        }

        private void End()
        {
            if (m_oConnection.m_oTransaction == this)
            {
                m_oConnection.m_oTransaction = null;
            }
        }
    }
}
