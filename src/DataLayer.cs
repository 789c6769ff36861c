/*
 * Reads lookup rows from XML files in the application's base directory and wraps a SqlConnection
 * for running SQL. Dictionary loads name/value pairs for one type and applies them as text
 * replacements. FunctionCode and FunctionCodeM2N copy one matching row's columns, by position,
 * into string fields. Settings reads a connection string from app settings. GeneralSQLDA opens its
 * connection in the constructor and runs text or caller-built commands on it. GeneralSQLDATRANS
 * does the same but attaches each command to the transaction from BeginTransaction, which must run
 * before CommitTransaction or RollbackTransaction, since both otherwise hit a null field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;



namespace SyveRix.DataLayer
{
    public class Dictionary
    {
        /// <summary>
        /// Rows are added positionally as dname then dvalue, and DODICTO reads them by index 0 and
        /// 1, so that column order must stay.
        /// </summary>
        public DataTable _dictionary=null;

        /// <summary>
        /// Keeps only rows of the Code table whose dtype equals fn. A missing file, a missing Code
        /// table or a bad filter is swallowed, leaving the table empty with its two columns, so
        /// DODICTO then returns its input unchanged.
        /// </summary>
        public Dictionary(string fn)
        {
            _dictionary = new DataTable("DICTO");
            _dictionary.Columns.Add("dname");
            _dictionary.Columns.Add("dvalue");
            try
            {
                
                DataSet ds = new DataSet();
                ds.ReadXml(AppDomain.CurrentDomain.BaseDirectory + "N2MDictionary.xml");
                DataRow[] np = ds.Tables["Code"].Select("dtype = '" + fn + "'");
                object[] op;
                
                foreach (DataRow dr in np)
                {
                    // A row that fails to convert or add is skipped while the remaining rows still
                    // load.
                    try
                    {
                        op = new object[2] ;
                        op[0] = dr["dname"].ToString();
                        op[1] = dr["dvalue"].ToString();

                        _dictionary.Rows.Add(op);
                    }
                    catch { }
                 }
            }
            catch (Exception )
            {
                
                
            }
        }
        /// <summary>
        /// With no rows, rawstr is returned as is, even when null. With rows, a null rawstr throws
        /// on Replace. Matching is ordinal and case-sensitive.
        /// </summary>
        public string DODICTO(string rawstr)
        {
            string retval=rawstr;
            // Replacements run in row order, each on the output of the one before. With rows
            // "a"->"b" then "b"->"c", the input "a" becomes "c".
            // An entry without a name loads as an empty name, which replaces nothing.
            foreach (DataRow dr in _dictionary.Rows)
                if (dr[0].ToString() != "")
                    retval=retval.Replace(dr[0].ToString(), dr[1].ToString());

            return retval;
        }


    }
    public class FunctionCode
    {
        public string functioncode;
        public string insertprocedure;
        public string processprocedure;
        public string deleteprocedure;
        /// <summary>
        /// Stays null unless the XML yields a second table and the read succeeds.
        /// </summary>
        public DataRow[] AfterAction=null ;
        /// <summary>
        /// Fields come from the first row whose FunctionName equals fn, taken by column position 0
        /// to 3, so the column order in the XML decides which field gets which value. If nothing
        /// matches, np[0] throws and the catch leaves all four fields null.
        /// </summary>
        public FunctionCode(string fn)
        {
            try
            {
                DataSet ds = new DataSet();
                ds.ReadXml(AppDomain.CurrentDomain.BaseDirectory +"N2MConfig.xml");
                DataRow[] np = ds.Tables["Code"].Select("FunctionName = '" + fn + "'");
                functioncode = np[0].ItemArray.GetValue(0).ToString();
                insertprocedure = np[0].ItemArray.GetValue(1).ToString();
                processprocedure = np[0].ItemArray.GetValue(2).ToString();
                deleteprocedure = np[0].ItemArray.GetValue(3).ToString();
                // Any second table triggers the lookup, but it is read by the name Code2. Its rows
                // with FunctionName AfterActions become AfterAction, and a failure there is
                // swallowed like the rest.
                if (ds.Tables.Count  > 1)
                    AfterAction = ds.Tables["Code2"].Select("FunctionName='AfterActions'");
            }
            catch (Exception )
            {
            }
        }
    }

    public class FunctionCodeM2N
    {
        public string functioncode;
        public string processprocedure;
        public string processprocedure1;
        public string processprocedure2;
        public string datasetname;
        public string datatablename;
        public string datatablename1;
        public string datatablename2;
        /// <summary>
        /// Unlike FunctionCode there is no catch, so a missing file, a missing table or no match
        /// for fn throws to the caller. Columns 0 to 7 map by position onto the eight fields.
        /// </summary>
        public FunctionCodeM2N(string fn)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(AppDomain.CurrentDomain.BaseDirectory + "M2NConfig.xml");
            DataRow[] np = ds.Tables["Code"].Select("FunctionName = '" + fn + "'");
            functioncode = np[0].ItemArray.GetValue(0).ToString();
            processprocedure = np[0].ItemArray.GetValue(1).ToString();
            processprocedure1 = np[0].ItemArray.GetValue(2).ToString();
            processprocedure2 = np[0].ItemArray.GetValue(3).ToString();
            datasetname = np[0].ItemArray.GetValue(4).ToString();
            datatablename = np[0].ItemArray.GetValue(5).ToString();
            datatablename1 = np[0].ItemArray.GetValue(6).ToString();
            datatablename2 = np[0].ItemArray.GetValue(7).ToString();
        }
    }


    public class Settings
    {
        public Settings()
		{
        }
        /// <summary>
        /// NameValueCollection.Get returns null when the CONNECTION key is absent.
        /// </summary>
        public static string GetConnectionString()
        {
            return System.Configuration.ConfigurationSettings.AppSettings.Get("CONNECTION");
        }
    }

    public class GeneralSQLDA : IDisposable
    {
        private bool disposed = false;
        private SqlConnection conn = null;
        private string dbCons = "";
        public string DBConnectionString
        {
            get { return dbCons; }
            set { dbCons = value; }
        }

        /// <summary>
        /// The connection is opened here, so a bad connection string or an unreachable server
        /// throws from the constructor.
        /// </summary>
        public GeneralSQLDA(string dbCons)
        {
            this.dbCons = dbCons;
            conn = new SqlConnection(this.dbCons);
            conn.Open();
        }
        public SqlConnection Connection
        {
            get
            {
                return conn;
            }
        }
        /// <summary>
        /// Opening an already open connection throws, so this only fits after CloseConnection.
        /// </summary>
        public void OpenConnection()
        {
            conn.Open();
        }

        public void CloseConnection()
        {

            if (conn.State != ConnectionState.Broken && conn.State != ConnectionState.Closed)
                conn.Close();
        }

        /// <summary>
        /// Returns a new, unopened connection with the same string, independent of this object and
        /// owned by the caller.
        /// </summary>
        public SqlConnection CopyConnection()
        {
            return new SqlConnection(conn.ConnectionString);
        }

        public SqlCommand CreateCommand()
        {
            return conn.CreateCommand();
        }

        public void FillDataTable(string sql, ref DataTable dt)
        {
            SqlDataAdapter eda = new SqlDataAdapter(sql, conn);
            // With this off, filled rows stay in the Added state rather than Unchanged, so an
            // adapter's Update would treat them as inserts.
            eda.AcceptChangesDuringFill = false;
            eda.Fill(dt);
            eda.Dispose();
        }
        /// <summary>
        /// A command that already has a connection keeps it. This overload accepts changes during
        /// fill, so rows arrive Unchanged.
        /// </summary>
        public void FillDataTable(ref SqlCommand cmd, ref DataTable dt)
        {
            if (cmd.Connection == null)
                cmd.Connection = conn;

            SqlDataAdapter eda = new SqlDataAdapter(cmd);
            eda.Fill(dt);
            eda.Dispose();
        }
        public int ExecuteNonQuery(string sql)
        {
            SqlCommand sqlCmd = conn.CreateCommand();
            sqlCmd.CommandType = CommandType.Text;
            sqlCmd.CommandText = sql;

            int i = sqlCmd.ExecuteNonQuery();
            sqlCmd.Dispose();
            return i;

        }
        public object ExecuteScalar(string sql)
        {
            SqlCommand sqlCmd = conn.CreateCommand();
            sqlCmd.CommandType = CommandType.Text;
            sqlCmd.CommandText = sql;

            object obj = sqlCmd.ExecuteScalar();
            sqlCmd.Dispose();
            return obj;
        }
        public SqlDataReader ExecuteReader(string sql, CommandBehavior behaviour)
        {
            SqlCommand sqlCmd = conn.CreateCommand();
            sqlCmd.CommandType = CommandType.Text;
            sqlCmd.CommandText = sql;
            // Disposing the command leaves the reader open, and the caller must close it. Other
            // commands on this shared connection fail while it is open unless the connection
            // allows multiple active result sets.
            SqlDataReader r = sqlCmd.ExecuteReader(behaviour);
            sqlCmd.Dispose();
            return r;
        }

        /// <summary>
        /// Passing false keeps the command usable afterwards, for example to reuse it or read its
        /// output parameters.
        /// </summary>
        public int ExecuteNonQuery(ref SqlCommand sqlCmd, bool disposeAfter)
        {
            if (sqlCmd.Connection == null)
                sqlCmd.Connection = conn;
            int i = sqlCmd.ExecuteNonQuery();

            if (disposeAfter)
                sqlCmd.Dispose();
            return i;
        }
        public object ExecuteScalar(ref SqlCommand sqlCmd, bool disposeAfter)
        {
            if (sqlCmd.Connection == null)
                sqlCmd.Connection = conn;
            object obj=sqlCmd.ExecuteScalar();

            if (disposeAfter)
                sqlCmd.Dispose();
            return obj;
        }
        public SqlDataReader ExecuteReader(ref SqlCommand sqlCmd, CommandBehavior behaviour, bool disposeAfter)
        {
            if (sqlCmd.Connection == null)
                sqlCmd.Connection = conn;

            SqlDataReader r = sqlCmd.ExecuteReader(behaviour);

            if (disposeAfter)
                sqlCmd.Dispose();
            return r;
        }

        public int InsertGetScopeIdentity(string sql)
        {
            //Result will be appended to sql script
            sql += " set @_igsretpar=SCOPE_IDENTITY() ";

            SqlCommand sqlCmd = conn.CreateCommand();
            sqlCmd.CommandType = CommandType.Text;
            sqlCmd.CommandText = sql;
            //Add Parameter
            SqlParameter sqlPar = new SqlParameter();
            sqlPar.ParameterName = "@_igsretpar";
            sqlPar.Direction = ParameterDirection.Output;
            // The value 0 gives the parameter an inferred int type, so the numeric result of
            // SCOPE_IDENTITY is returned as int.
            sqlPar.Value = 0;

            sqlCmd.Parameters.Add(sqlPar);
            //Execute Scalar
            sqlCmd.ExecuteScalar();

            // If the batch produced no identity value, SCOPE_IDENTITY is NULL, Value is DBNull and
            // this cast throws.
            int iretval = (int)sqlPar.Value;

            sqlCmd.Dispose();
            return iretval;
        }
        /// <summary>
        /// Each call appends the set clause and adds the parameter again, so a command should pass
        /// through here once.
        /// </summary>
        public int InsertGetScopeIdentity(ref SqlCommand cmd, bool disposeAfter)
        {
            if (cmd.Connection == null)
                cmd.Connection = conn;

            //Result will be appended to sql script
            cmd.CommandText += " set @_igsretpar=SCOPE_IDENTITY() ";
            //Add Parameter
            SqlParameter sqlPar = new SqlParameter();
            sqlPar.ParameterName = "@_igsretpar";
            // The type is set explicitly here, while the string overload relies on inference from
            // the value 0.
            sqlPar.SqlDbType = SqlDbType.Int;
            sqlPar.Direction = ParameterDirection.Output;
            sqlPar.Value = 0;

            cmd.Parameters.Add(sqlPar);
            //Execute Scalar
            cmd.ExecuteScalar();

            int iretval = (int)sqlPar.Value;
            if (disposeAfter)
                cmd.Dispose();

            return iretval;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// From the finalizer, disposing is false and conn is left alone. disposed becomes true in
        /// both paths, so later calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
            disposed = true;
        }
        ~GeneralSQLDA()
        {
            Dispose(false);
        }
    }

    public class GeneralSQLDATRANS : IDisposable
    {
        
        private bool disposed = false;
        private SqlConnection conn = null;
        private SqlTransaction trans = null;
        private string dbCons = "";
        public string DBConnectionString
        {
            get { return dbCons; }
            set { dbCons = value; }
        }
        
        public GeneralSQLDATRANS(string dbCons)
        {
            this.dbCons = dbCons;
            conn = new SqlConnection(this.dbCons);
            conn.Open();
        }
        /// <summary>
        /// SqlConnection allows one pending transaction, so calling this again before commit or
        /// rollback throws.
        /// </summary>
        public void BeginTransaction()
        {
            trans= conn.BeginTransaction();
        }
        public void CommitTransaction()
        {
            trans.Commit();
        }
        public void RollbackTransaction()
        {
            trans.Rollback();
        }
        public void CloseConnection()
        {

            if (conn.State != ConnectionState.Broken && conn.State != ConnectionState.Closed)
                conn.Close();
        }
        /// <summary>
        /// Unlike GeneralSQLDA, this always replaces the command's connection and transaction, even
        /// when they were already set.
        /// </summary>
        public int ExecuteNonQuery(ref  SqlCommand cmd)
        {
            cmd.Connection = conn;
            cmd.Transaction = trans;
            return cmd.ExecuteNonQuery();
        }
        public int ExecuteNonQuery(string sql)
        {
            SqlCommand sqlCmd = conn.CreateCommand();
            // A 1000-second timeout applies only to this overload. The other commands keep the
            // 30-second default.
            sqlCmd.CommandTimeout = 1000;
            sqlCmd.CommandType = CommandType.Text;
            sqlCmd.CommandText = sql;
            sqlCmd.Transaction = trans;
  
            int i = sqlCmd.ExecuteNonQuery();
            sqlCmd.Dispose();
            return i;

        }
        public object ExecuteScalar(ref SqlCommand cmd)
        {
            cmd.Connection = conn;
            cmd.Transaction=trans;
            return cmd.ExecuteScalar();
        }
        public object ExecuteScalar(string sql)
        {
            SqlCommand sqlCmd = conn.CreateCommand();
            sqlCmd.CommandType = CommandType.Text;
            sqlCmd.CommandText = sql;
            sqlCmd.Transaction = trans;
            object obj = sqlCmd.ExecuteScalar();
            sqlCmd.Dispose();
            return obj;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Closing the connection while a transaction is still pending ends it without commit, and
        /// the server rolls its work back.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
            disposed = true;
        }
        ~GeneralSQLDATRANS()
        {
            Dispose(false);
        }
    }
}
