/*
 * Wraps ADO.NET calls to SQL Server in static methods. ExecuteNonQuery, ExecuteReader,
 * ExecuteDataSet and ExecuteScalar each create a SqlCommand, register the call with
 * SqlManager.Add, and let PrepareCommand open the connection and attach the transaction and
 * parameters. They then run the command, clear its parameter collection and report to
 * SqlManager.Update. Overloads taking a connection string own and close their connection, while
 * those taking a connection or transaction leave it open. CreateTransaction returns a transaction
 * on a connection it opens. The dependency region shares one static connection and a pool of
 * SqlDependency objects under a lock, and raises OnTableChanage when a watched table changes.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Collections;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.Trace;
using System.Diagnostics;
using QWPlatform.SystemLibrary.LogManager;
using System.Collections.Concurrent;
using QWPlatform.SystemLibrary.CustomException;

namespace QWPlatform.SQLServerDataAccess.Provider
{
    /// <summary>
    /// SqlServer数据操作EB类库
    /// </summary>
    public class SqlServerHelper
    {
        //创建事务需要的数据库连接
        private static SqlConnection _dependencyConnection;

        #region 基础操作方法

        // 用于缓存参数的HASH表
        private static Hashtable parmCache = Hashtable.Synchronized(new Hashtable());
        static Stopwatch sw = new Stopwatch();

        /// <summary>
        /// 执行SQL语句、存储过程(没有返回结果集)
        /// </summary>
        /// <remarks>
        /// 执行增删改数据库操作
        /// </remarks>
        /// <param name="connectionString">数据库链接</param>
        /// <param name="cmdType">SQL类型</param>
        /// <param name="cmdText">SQL脚本或存储名称</param>
        /// <param name="commandParameters">执行参数</param>
        /// <returns> 返回影响行数 </returns>
        public static int ExecuteNonQuery(string connectionString, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();

            // The using block closes the connection that PrepareCommand opens, also when the
            // command throws; on a throw SqlManager.Update is not reached.
            using (SqlConnection conn = new SqlConnection(connectionString))
            {

                string executeGuid = string.Empty;
                // Add fills executeGuid, which identifies this call when it is passed to Update
                // together with the returned watch.
                Stopwatch watch = SqlManager.Add(cmdText, cmdType, commandParameters, ref executeGuid);

                PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                int val = cmd.ExecuteNonQuery();
                SqlManager.Update(executeGuid, watch);
                // A SqlParameter can belong to only one parameter collection, so clearing lets the
                // caller's array be added to another command.
                cmd.Parameters.Clear();
                return val;
            }
        }

        /// <summary>
        /// 测试数据库是否可以打开
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public static bool OpenDatabase(string connectionString)
        {
            try
            {
                // Only opening is tested. The using block closes the connection right away, and
                // any failure is logged and reported as false rather than thrown.
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    return true;
                }
            }
            catch (Exception ex)
            {

                Logger.Instance.Error("打开数据库连接错误", ex);
                return false;
            }

        }
        /// <summary>
        /// 执行SQL语句、存储过程(没有返回结果集)
        /// </summary>
        /// <remarks>
        /// 执行增删改数据库操作
        /// </remarks>
        /// <param name="connection">数据库链接</param>
        /// <param name="cmdType">SQL类型</param>
        /// <param name="cmdText">SQL脚本或存储名称</param>
        /// <param name="commandParameters">执行参数</param>
        /// <returns> 返回影响行数 </returns>
        public static int ExecuteNonQuery(SqlConnection connection, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();

            string executeGuid = string.Empty;
            Stopwatch watch = SqlManager.Add(cmdText, cmdType, commandParameters, ref executeGuid);

            // PrepareCommand opens the connection if it is closed, but nothing here closes it; the
            // caller owns it and decides when to close.
            PrepareCommand(cmd, connection, null, cmdType, cmdText, commandParameters);
            int val = cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            SqlManager.Update(executeGuid, watch);
            return val;
        }

        public static int ExecuteNonQuery(SqlTransaction trans, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
        {
            string executeGuid = string.Empty;
            Stopwatch watch = SqlManager.Add(cmdText, cmdType, commandParameters, ref executeGuid);

            SqlCommand cmd = new SqlCommand();
            // The command runs on the transaction's own connection and is enlisted in it;
            // committing or rolling back is left to whoever owns the transaction.
            PrepareCommand(cmd, trans.Connection, trans, cmdType, cmdText, commandParameters);
            int val = cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            SqlManager.Update(executeGuid, watch);
            return val;
        }

        /// <summary>
        /// sqlserver批量复制数据到数据库
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="sourceDt"></param>
        /// <param name="targetTableName"></param>
        /// <returns></returns>
        public static int BulkToDB(string connectionString, DataTable sourceDt, string targetTableName)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // UseInternalTransaction wraps each batch in its own transaction. With the default
                // BatchSize of 0 all rows go in one batch, so a failure rolls the whole copy back.
                using (SqlBulkCopy sqlBC = new SqlBulkCopy(connectionString, SqlBulkCopyOptions.UseInternalTransaction))
                {
                    try
                    {
                        conn.Open();
                        sqlBC.DestinationTableName = targetTableName;
                        // Columns are mapped by name, not position, so every source column must
                        // exist under the same name in the target, though the order may differ.
                        for (int i = 0; i < sourceDt.Columns.Count; i++)
                        {
                            sqlBC.ColumnMappings.Add(sourceDt.Columns[i].ColumnName, sourceDt.Columns[i].ColumnName);
                        }
                        sqlBC.WriteToServer(sourceDt);
                        // This is the number of rows in the source table, not a count returned by
                        // the server.
                        return sourceDt.Rows.Count;
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// 使用执行的数据库连接字符串，执行一个sqlReader Reader(需要返回结果集)
        /// </summary>
        /// <remarks>
        /// 请使用using(SqlDataReader reader=....){}
        /// </remarks>
        /// <param name="connectionString">数据库链接</param>
        /// <param name="cmdType">SQL类型</param>
        /// <param name="cmdText">存储的PROCEDURE名字或者执行的SQL</param>
        /// <param name="commandParameters">参数</param>
        /// <returns> SqlDataReader </returns>
        public static SqlDataReader ExecuteReader(string connectionString, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();
            // The connection is not in a using block. CommandBehavior.CloseConnection closes it
            // when the caller closes the reader, and the catch closes it if the command fails
            // before a reader exists.
            SqlConnection conn = new SqlConnection(connectionString);
            try
            {
                string executeGuid = string.Empty;
                Stopwatch watch = SqlManager.Add(cmdText, cmdType, commandParameters, ref executeGuid);

                PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);

                SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
                SqlManager.Update(executeGuid, watch);
                return rdr;
            }
            catch
            {
                conn.Close();
                throw;
            }
        }

        /// <summary>
        /// 返回DataSet
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="cmdType"></param>
        /// <param name="cmdText"></param>
        /// <param name="commandParameters"></param>
        /// <returns></returns>
        public static DataSet ExecuteDataSet(String connectionString, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {

                string executeGuid = string.Empty;
                Stopwatch watch = SqlManager.Add(cmdText, cmdType, commandParameters, ref executeGuid);

                PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                // PrepareCommand has already opened the connection, so Fill leaves it open and the
                // outer using closes it.
                using (var dataAdapter = new SqlDataAdapter(cmd))
                {

                    var dataSet = new DataSet();
                    //执行sql语句
                    dataAdapter.Fill(dataSet);

                    // Cleared as in the other calls, so the caller's parameters can join another
                    // command.
                    cmd.Parameters.Clear();
                    SqlManager.Update(executeGuid, watch);
                    return dataSet;

                }
            }
        }

        /// <summary>
        /// 用指定的数据库连接字符串执行命令并返回第一行的第一列
        /// </summary>
        /// <param name="connectionString">数据库链接</param>
        /// <param name="cmdType">SQL类型</param>
        /// <param name="cmdText">存储过程名称</param>
        /// <param name="commandParameters">参数</param>
        /// <returns>返回结果集中的第一行第一列</returns>
        public static object ExecuteScalar(string connectionString, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string executeGuid = string.Empty;
                Stopwatch watch = SqlManager.Add(cmdText, cmdType, commandParameters, ref executeGuid);

                PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                // Returns the first column of the first row: null when there are no rows, and
                // DBNull when that value is SQL NULL.
                object val = cmd.ExecuteScalar();
                cmd.Parameters.Clear();
                SqlManager.Update(executeGuid, watch);
                return val;
            }
        }

        /// <summary>
        /// 使用执行的数据库连接字符串，执行一个命令并返回第一行的第一列
        /// </summary>
        /// <remarks>
        /// 使用示例：
        ///  Int32 result = ExecuteScalar(connString, CommandType.StoredProcedure, "PublishOrders", new SqlParameter("@prodid", 24));
        /// </remarks>
        /// <param name="connection">数据库链接</param>
        /// <param name="cmdType">SQL类型</param>
        /// <param name="cmdText">SQL脚本或存储名称</param>
        /// <param name="commandParameters">命令参数</param>
        /// <returns>返回结果集中的第一行第一列</returns>
        public static object ExecuteScalar(SqlConnection connection, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand();

            string executeGuid = string.Empty;
            Stopwatch watch = SqlManager.Add(cmdText, cmdType, commandParameters, ref executeGuid);

            // As with ExecuteNonQuery on a connection, the connection stays open for the caller.
            PrepareCommand(cmd, connection, null, cmdType, cmdText, commandParameters);
            object val = cmd.ExecuteScalar();
            cmd.Parameters.Clear();
            SqlManager.Update(executeGuid, watch);
            return val;
        }
        /// <summary>
        /// 绑定预制参数
        /// </summary>
        /// <param name="cacheKey">key</param>
        /// <param name="commandParameters">参数集</param>
        public static void CacheParameters(string cacheKey, params SqlParameter[] commandParameters)
        {
            // Storing under an existing key replaces the earlier array; the array reference itself
            // is kept.
            parmCache[cacheKey] = commandParameters;
        }

        /// <summary>
        /// 获取绑定参数
        /// </summary>
        /// <param name="cacheKey">key</param>
        /// <returns>数据库参数</returns>
        public static SqlParameter[] GetCachedParameters(string cacheKey)
        {
            SqlParameter[] cachedParms = (SqlParameter[])parmCache[cacheKey];

            // An unknown key gives null rather than an empty array.
            if (cachedParms == null)
                return null;

            SqlParameter[] clonedParms = new SqlParameter[cachedParms.Length];

            // Each call returns fresh clones, so callers can set values and add them to a command
            // without changing the cached set or breaking the one-collection rule.
            for (int i = 0, j = cachedParms.Length; i < j; i++)
                clonedParms[i] = (SqlParameter)((ICloneable)cachedParms[i]).Clone();

            return clonedParms;
        }

        /// <summary>
        /// 参数装载
        /// </summary>
        /// <remarks> 主要用于执行 Sql</remarks>
        /// <param name="cmd"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="cmdType"></param>
        /// <param name="cmdText"></param>
        /// <param name="cmdParms"></param>
        private static void PrepareCommand(SqlCommand cmd, SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText, SqlParameter[] cmdParms)
        {
            // A connection that is already open, such as one owned by a transaction, is used as it
            // is.
            if (conn.State != ConnectionState.Open)
                conn.Open();

            cmd.Connection = conn;
            cmd.CommandText = cmdText;

            // The transaction must belong to conn; each caller here passes trans.Connection or the
            // connection it began the transaction on.
            if (trans != null)
                cmd.Transaction = trans;

            cmd.CommandType = cmdType;

            // A null parameter array is allowed and leaves the command without parameters.
            if (cmdParms != null)
            {
                foreach (SqlParameter parm in cmdParms)
                    cmd.Parameters.Add(parm);
            }
        }

        #endregion 基础操作方法

        #region 事务方法组

        /// <summary>
        /// 创建sqlserver事务
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        internal static SqlTransaction CreateTransaction(string connectionString)
        {
            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");
            // The connection is left open and is reachable only through the returned transaction's
            // Connection; Transaction.CommitTrans and Rollback close it when the work ends.
            SqlConnection conn = new System.Data.SqlClient.SqlConnection(connectionString);
            conn.Open();
            return conn.BeginTransaction();
        }
        #endregion

        #region 执行存储过程的方法


        /// <summary>
        /// 执行存储过程(直接用传入的绑定参数集)
        /// </summary>
        /// <param name="connectionString">数据库链接字符串</param>
        /// <param name="commandText">存储过程的名称或者打算执行的SQL语句</param>
        /// <param name="_paramters">存储过程的绑定参数</param>
        /// <param name="transaction">是否使用事务</param>
        /// <returns>存储过程影响行数</returns>
        internal static int ExecuteProc(string connectionString, string commandText, List<SqlParameter> _paramters, bool transaction)
        {
            using (SqlConnection conn = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                // A null list throws here, before the connection is opened.
                SqlParameter[] paramters = _paramters.ToArray();

                string executeGuid = string.Empty;
                Stopwatch watch = SqlManager.Add(commandText, CommandType.StoredProcedure, paramters, ref executeGuid);


                conn.Open();
                SqlTransaction trans = null;
                // With transaction true, the procedure runs inside a transaction that is committed
                // only after it succeeds. If it throws, the transaction stays uncommitted, and
                // closing the connection at the end of the using block rolls it back.
                if (transaction)
                {
                    trans = conn.BeginTransaction();
                }

                SqlCommand executecommand = new SqlCommand();

                PrepareCommand(executecommand, conn, trans, CommandType.StoredProcedure, commandText, paramters);
                // The result is rows affected as ExecuteNonQuery reports it; a procedure with SET
                // NOCOUNT ON gives -1.
                int returnvalue = executecommand.ExecuteNonQuery();
                if (trans != null)
                {
                    trans.Commit();
                }
                SqlManager.Update(executeGuid, watch);

                return returnvalue;
            }
        }

        /// <summary>
        /// 执行存储过程(查询出DataSet)
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="commandText"></param>
        /// <param name="_paramters"></param>
        /// <returns></returns>
        internal static DataSet ExecuteProc(string connectionString, string commandText, List<SqlParameter> _paramters)
        {
            return null;
        }

        #endregion


        #region 批量操作SqlDependency

        /// <summary>
        /// 数据表改变事件
        /// </summary>
        public static event EventHandler OnTableChanage;

        /// <summary>
        /// 注册依赖表
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="tabName"></param>
        /// <returns></returns>
        public static bool RegisterDependencyTable(string connectionString, string tabName)
        {
            // An empty name throws before anything is locked or opened.
            if (string.IsNullOrEmpty(tabName)) throw new ArgsException("表名称为空值", "注册依赖表");
            // The lock covers the shared connection, the duplicate check and the registration, so
            // no other registration or UnRegisterDependencyTable uses the connection meanwhile.
            lock (typeof(SqlServerHelper))
            {
                // The listener is started only when the shared connection is first created, using
                // the connection string of that first call; later calls reuse both.
                if (_dependencyConnection == null)
                {
                    _dependencyConnection = new SqlConnection(connectionString);
                    // A SqlDependency made without options needs the listener started for its connection string.
                    SqlDependency.Start(connectionString);
                }
                if (_dependencyConnection.State != ConnectionState.Open)
                    _dependencyConnection.Open();
                // A table registered and not yet changed returns false and adds no second
                // dependency; once its one-shot dependency has fired, it can be registered again.
                SqlDependency registered;
                if (_sqlDependencyPool.TryGetValue(tabName, out registered) && !registered.HasChanges)
                    return false;

                // The dependency watches this small query against the table; tabName is inserted
                // into the SQL text as given.
                string strSql = string.Format("select 1 from {0}", tabName);

                SqlCommand cmd = new SqlCommand(strSql, _dependencyConnection);
                cmd.CommandTimeout = SqlManager.ExeCommandTimeout;
                SqlDependency dep = new SqlDependency(cmd);
                // The handler is attached before execution so it is in place when the server's
                // notification can first arrive.
                dep.OnChange += new OnChangeEventHandler(Dep_OnChange);
                // Executing the command is what subscribes the notification; the scalar result is
                // not used.
                cmd.ExecuteScalar();
                // Replaces any already fired entry for the same table with the new dependency.
                _sqlDependencyPool[tabName] = dep;
            }

            return true;
        }

        /// <summary>
        /// SqlDependency fires once per registration; after this event the entry stays in the pool
        /// without an active subscription until the table is registered again.
        /// </summary>
        static void Dep_OnChange(object sender, SqlNotificationEventArgs e)
        {
            // With no subscribers the notification is dropped.
            if (OnTableChanage != null)
            {
                OnTableChanage(sender, e);
            }
        }

        public static bool UnRegisterDependencyTable(string tabName)
        {
            lock (typeof(SqlServerHelper))
            {
                // An unknown table returns false without touching the connection.
                if (_sqlDependencyPool.ContainsKey(tabName) == false)
                    return false;
                SqlDependency dep;
                _sqlDependencyPool.TryRemove(tabName, out dep);
                // The shared connection closes when the last table is removed but is kept, so the
                // next RegisterDependencyTable reopens it without calling SqlDependency.Start
                // again.
                if (_sqlDependencyPool.Count == 0)
                {
                    _dependencyConnection.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Latest dependency per table name, read and written under the lock on SqlServerHelper.
        /// </summary>
        static ConcurrentDictionary<string, SqlDependency> _sqlDependencyPool = new ConcurrentDictionary<string, SqlDependency>();

        #endregion

    }
}
