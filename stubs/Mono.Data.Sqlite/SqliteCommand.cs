// Stand-in for Mono.Data.Sqlite.SqliteCommand (Mono's SQLite provider), handing on to
// Microsoft.Data.Sqlite.SqliteCommand. Each run joins the transaction open on the connection at
// that moment, as Mono's does, whenever the command was created.
using System;
using MS = Microsoft.Data.Sqlite;

namespace Mono.Data.Sqlite
{
    public class SqliteCommand : IDisposable
    {
        private readonly SqliteConnection m_oConnection;
        private readonly MS.SqliteCommand m_oInner;
        private readonly SqliteParameterCollection m_oParameters;

        internal SqliteCommand(SqliteConnection oConnection, MS.SqliteCommand oInner)
        {
            m_oConnection = oConnection;
            m_oInner = oInner;
            m_oParameters = new SqliteParameterCollection(oInner.Parameters);
        }

        public string CommandText
        {
            get { return m_oInner.CommandText; }
            set { m_oInner.CommandText = value; }
        }

        public SqliteParameterCollection Parameters
        {
            get { return m_oParameters; }
        }

        public int ExecuteNonQuery()
        {
            lock (m_oConnection.m_oLock)
            {
                JoinTransaction();
                return m_oInner.ExecuteNonQuery();
            }
        }

        public SqliteDataReader ExecuteReader()
        {
            lock (m_oConnection.m_oLock)
            {
                JoinTransaction();
                return new SqliteDataReader(m_oConnection, m_oInner.ExecuteReader());
            }
        }

        // Microsoft.Data.Sqlite refuses a command whose Transaction is not the one open on its
        // connection.
        private void JoinTransaction()
        {
            m_oInner.Transaction = m_oConnection.m_oTransaction?.m_oInner;
        }

        public void Dispose()
        {
            m_oInner.Dispose();
        }
    }

    /// <summary>
    /// Stand-in for Mono.Data.Sqlite.SqliteParameterCollection. Mono binds a null value as NULL;
    /// Microsoft.Data.Sqlite needs DBNull.Value for that.
    /// </summary>
    public class SqliteParameterCollection
    {
        private readonly MS.SqliteParameterCollection m_oInner;

        internal SqliteParameterCollection(MS.SqliteParameterCollection oInner)
        {
            m_oInner = oInner;
        }

        public void AddWithValue(string szName, object oValue)
        {
            m_oInner.AddWithValue(szName, oValue ?? DBNull.Value);
        }

        public void Clear()
        {
            m_oInner.Clear();
        }
    }
}
