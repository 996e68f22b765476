// Replacement for the maker's BaseClass.Data: runs the given SQL over System.Data.Odbc. Here
// PostgreSQL (psqlODBC) stands in for SQL Server: the T-SQL keywords it cannot parse are
// rewritten before a command is sent (see Translate), and the functions, operators and the
// collation it lacks are defined in stubs/sqlserver.sql.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BaseClass.Data
{
    public class DBParam
    {
        public DBParam(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public object Value { get; set; }
    }

    /// <summary>Parameters in the order of the "?" markers; their names are not used for binding.</summary>
    public class DBParams : List<DBParam>
    {
    }

    public class DBEventArgs : EventArgs
    {
        public DBEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    /// <summary>
    /// One database. Each call opens its own connection, except between BeginTrans and
    /// CommitTrans/RollbackTrans, when all calls share the transaction's connection.
    /// Exception is cleared at each call and set, with the Error event raised, when one fails.
    /// </summary>
    public class DB : IDisposable
    {
        public delegate void ErrorEventHandler(object sender, DBEventArgs e);
        public event ErrorEventHandler Error;

        OdbcConnection m_Conn;
        OdbcTransaction m_Trans;

        DB(string connectionString, string providerName)
        {
            ConnectionString = connectionString;
            ProviderName = providerName;
        }

        public string ConnectionString { get; private set; }
        public string ProviderName { get; private set; }
        public Exception Exception { get; private set; }

        /// <summary>The connection string of that name in the configuration's connectionStrings.</summary>
        public static DB CreateDB(string name)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            if (settings == null) throw new ArgumentException("connection string " + name + " is not set");
            return CreateDB(settings);
        }

        /// <summary>The given settings, less the "|||flag" suffix that ProjSettings appends.</summary>
        public static DB CreateDB(ConnectionStringSettings settings)
        {
            string cs = settings.ConnectionString ?? "";
            int i = cs.IndexOf("|||", StringComparison.Ordinal);
            return new DB(i < 0 ? cs : cs.Substring(0, i), settings.ProviderName);
        }

        /// <summary>True only when a row was found; the table is a new one at each call.</summary>
        public bool Query(ref DataTable dt, string sql, params DBParam[] ps)
        {
            return GetDataTable(ref dt, sql, ps) && dt.Rows.Count > 0;
        }

        public bool Query(ref DataRow dr, string sql, params DBParam[] ps)
        {
            DataTable dt = null;
            dr = Query(ref dt, sql, ps) ? dt.Rows[0] : null;
            return dr != null;
        }

        public bool Query(string sql, params DBParam[] ps)
        {
            DataTable dt = null;
            return Query(ref dt, sql, ps);
        }

        /// <summary>True when the query ran, with or without rows.</summary>
        public bool GetDataTable(ref DataTable dt, string sql, params DBParam[] ps)
        {
            DataTable table = new DataTable();
            dt = table;
            return Run(sql, ps, false, cmd => new OdbcDataAdapter(cmd).Fill(table));
        }

        /// <summary>The first cell converted to T, else the default.</summary>
        public T QueryFld<T>(string sql, DBParam[] ps, T defaultValue)
        {
            T result = defaultValue;
            Run(sql, ps, false, cmd =>
            {
                object value = cmd.ExecuteScalar();
                if (value != null && value != DBNull.Value)
                    result = (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            });
            return result;
        }

        public bool ExecuteSQL(string sql)
        {
            return ExecuteSQL(sql, new DBParam[0]);
        }

        public bool ExecuteSQL(string sql, DBParam[] ps)
        {
            return ExecuteSQL(sql, ps, false);
        }

        /// <summary>
        /// Runs the statements; bTrans runs them in a transaction of their own (when none is open),
        /// as the callers' delete-then-insert pairs need. Blank SQL does nothing.
        /// </summary>
        public bool ExecuteSQL(string sql, DBParam[] ps, bool bTrans)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                Exception = null;
                return true;
            }
            return Run(sql, ps, bTrans, cmd => cmd.ExecuteNonQuery());
        }

        public void BeginTrans()
        {
            m_Conn = new OdbcConnection(ConnectionString);
            m_Conn.Open();
            m_Trans = m_Conn.BeginTransaction();
        }

        public void CommitTrans()
        {
            if (m_Trans == null) return;
            m_Trans.Commit();
            EndTrans();
        }

        public void RollbackTrans()
        {
            if (m_Trans == null) return;
            try { m_Trans.Rollback(); } finally { EndTrans(); }
        }

        void EndTrans()
        {
            m_Trans = null;
            m_Conn.Close();
            m_Conn = null;
        }

        public void Dispose()
        {
            RollbackTrans();
        }

        bool Run(string sql, DBParam[] ps, bool bTrans, Action<OdbcCommand> action)
        {
            Exception = null;
            bool own = m_Trans == null;
            OdbcConnection conn = own ? new OdbcConnection(ConnectionString) : m_Conn;
            OdbcTransaction trans = m_Trans;
            try
            {
                if (own) conn.Open();
                if (own && bTrans) trans = conn.BeginTransaction();
                using (OdbcCommand cmd = new OdbcCommand(Translate(sql), conn, trans))
                {
                    foreach (DBParam p in ps ?? new DBParam[0])
                        cmd.Parameters.Add(new OdbcParameter(null, OdbcType.NVarChar) { Value = ToText(p.Value) });
                    action(cmd);
                }
                if (own && trans != null) trans.Commit();
                return true;
            }
            catch (Exception ex)
            {
                if (own && trans != null) try { trans.Rollback(); } catch { }
                Exception = ex;
                if (Error != null) Error(this, new DBEventArgs(ex));
                return false;
            }
            finally
            {
                if (own) conn.Close();
            }
        }

        /// <summary>Each value as its invariant text, so the server types it from its column.</summary>
        static object ToText(object value)
        {
            if (value == null || value == DBNull.Value) return DBNull.Value;
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            IFormattable f = value as IFormattable;
            return f != null ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        /// <summary>
        /// The T-SQL that PostgreSQL cannot parse: "select top N" becomes "limit N", [name] a quoted
        /// name, and the bare first argument of dateadd, datediff and convert a string.
        /// </summary>
        static string Translate(string sql)
        {
            Match top = Regex.Match(sql, @"^\s*select\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = "select " + sql.Substring(top.Length) + " limit " + top.Groups[1].Value;
            sql = Regex.Replace(sql, @"\[(\w+)\]", "\"$1\"");
            return Regex.Replace(sql, @"\b(dateadd|datediff|convert)\s*\(\s*(\w+)\s*,", "$1('$2',", RegexOptions.IgnoreCase);
        }
    }
}
