// Stand-in for the Jet OLE DB provider (System.Data.OleDb), which Mono does not implement: the SQL
// goes on to SQLite (Mono.Data.Sqlite) on the file named by the connection string's Data Source.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbException : DbException
    {
        internal OleDbException(string message) : base(message) { }
    }

    public sealed class OleDbConnection : IDisposable
    {
        internal readonly SqliteConnection m_conn;
        readonly string m_strFile;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            m_strFile = ((string)builder["Data Source"]).Replace('\\', '/');
            m_conn = new SqliteConnection("Data Source=" + m_strFile);
        }

        public void Open()
        {
            if (!File.Exists(m_strFile))
            {
                throw new OleDbException("Could not find file '" + m_strFile + "'.");
            }
            m_conn.Open();
        }

        public void Dispose()
        {
            m_conn.Dispose();
        }
    }

    public sealed class OleDbParameterCollection
    {
        readonly SqliteCommand m_cmd;

        internal OleDbParameterCollection(SqliteCommand cmd)
        {
            m_cmd = cmd;
        }

        /// <summary>
        /// Binds by parameter name, as SQLite does. The real OLE DB provider ignores the names and
        /// binds parameters in the order they appear in the command text.
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            m_cmd.Parameters.AddWithValue(parameterName, value);
        }
    }

    public sealed class OleDbDataReader : IDisposable
    {
        readonly SqliteDataReader m_reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            m_reader = reader;
        }

        public object this[string name]
        {
            get { return m_reader[name]; }
        }

        public bool Read()
        {
            return m_reader.Read();
        }

        public void Dispose()
        {
            m_reader.Dispose();
        }
    }

    public sealed class OleDbCommand : IDisposable
    {
        readonly SqliteCommand m_cmd;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            m_cmd = new SqliteCommand(cmdText, connection.m_conn);
            Parameters = new OleDbParameterCollection(m_cmd);
        }

        public OleDbParameterCollection Parameters { get; }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(m_cmd.ExecuteReader());
        }

        public int ExecuteNonQuery()
        {
            return m_cmd.ExecuteNonQuery();
        }

        public void Dispose()
        {
            m_cmd.Dispose();
        }
    }
}
