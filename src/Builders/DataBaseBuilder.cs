/*
 * Gives one SQL Server database a metadata and utility front: it lists tables, views, procedures,
 * columns and procedure parameters through INFORMATION_SCHEMA queries, creates SqlParameter
 * objects, and relays table-change notifications. It also keeps an application-wide copy of the
 * server clock in a static field. A background loop started by the static constructor adds one
 * second each second, and at each whole minute it asks the most recently constructed connected
 * instance to reread GETDATE(). Table-change handlers live in one static event, so handlers added
 * through any instance fire for changes reported through any instance.
 */
using System;
using System.Collections.Generic;
using QWPlatform.DataIntface.Builders;
using QWPlatform.SystemLibrary;
using QWPlatform.DataIntface.Database;
using System.Threading;
using System.Data;
using System.Data.SqlClient;

namespace QWPlatform.SQLServerDataAccess.Builders
{

    /// <summary>
    /// 一个数据库一个导航
    /// </summary>
    public class DataBaseBuilder : BuilderBase, IDataBaseBuilder
    {
        /// <summary>
        /// The first instance reads the server clock at once; the latest instance made with a
        /// connection string becomes the one used for periodic resyncs. This one has none, so it
        /// never takes them over.
        /// </summary>
        public DataBaseBuilder()
        {
            // utilsBuider is static and is assigned only by the connection-string constructor, so
            // this read happens only while no connected instance has been made yet.
            if (utilsBuider == null)
            {
                SetDBTimeToApp();
            }
        }

        /// <summary>
        /// The provider is set before the clock read because SetDBTimeToApp queries through this
        /// connection string; afterwards this instance becomes the one the minute resync uses,
        /// replacing any earlier one.
        /// </summary>
        public DataBaseBuilder(string conStr)
        {
            this.sqlServerProvider = new Provider.SqlServerProvider();
            this.sqlServerProvider.DBConnectionString = conStr;
            if (utilsBuider == null)
            {
                SetDBTimeToApp();
            }
            utilsBuider = this;
        }

        /// <summary>
        /// Guards writes to _dbtime from both the background loop and SetDBTimeToApp.
        /// </summary>
        private static readonly object dbtimeLocker = new object();
        /// <summary>
        /// Returns the locally ticked copy of server time; until a read succeeds it counts up from
        /// DateTime.MinValue.
        /// </summary>
        public DateTime GetDateTime
        {
            get
            {
                return _dbtime;
            }
        }
        private static DateTime _dbtime = DateTime.MinValue;
        /// <summary>
        /// Runs once per process and starts a pool thread that never exits. Example: after a read
        /// of 10:15:42 the loop yields 10:15:43, 10:15:44 and so on up to 10:16:00, and on that
        /// zero second it rereads the server clock.
        /// </summary>
        static DataBaseBuilder()
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                while (true)
                {
                    Thread.Sleep(new TimeSpan(0,0,1));
                    lock (dbtimeLocker)
                    {
                        _dbtime =_dbtime.AddSeconds(1);
                    }
                    if (_dbtime.Second == 0 && utilsBuider !=null)
                    {
                        utilsBuider.SetDBTimeToApp();
                    }
                }
            });
        }
        /// <summary>
        /// Explicit interface event that forwards subscriptions to the static DoTableChanage, so
        /// all instances share one list of handlers.
        /// </summary>
        event OnTableChangeEventHandler IDataBaseBuilder.OnTableChangeEvent
        {
            add
            {
                DataBaseBuilder.DoTableChanage += value;
            }
            remove
            {
                DataBaseBuilder.DoTableChanage -= value;
            }
        }
        private static event OnTableChangeEventHandler DoTableChanage;
        private static DataBaseBuilder utilsBuider;
        public bool OpenDataBase()
        {
            return Provider.SqlServerHelper.OpenDatabase(this.sqlServerProvider.DBConnectionString);
        }

        /// <summary>
        /// A null or DBNull result leaves _dbtime unchanged, and any exception is logged as a
        /// warning rather than thrown, so the background loop keeps ticking from the last good
        /// value.
        /// </summary>
        private void SetDBTimeToApp()
        {
            try
            {
                    object obj = ExecuteScalar("select GETDATE()");
                    if (obj != null && obj != DBNull.Value)
                    {
                        lock (dbtimeLocker)
                        {
                            _dbtime = (DateTime)obj;
                        }
                    }
            }
            catch (Exception ex)
            {
                LogManager.Logger.Instance.Warn("同步DB时间出错", ex);
            }
        }

        /// <summary>
        /// Provider failures are wrapped in DataAccessException carrying the SQL text, and Dispose
        /// is called after every attempt, whether it succeeds or fails.
        /// </summary>
        private object ExecuteScalar(string sql)
        {
            try
            {
                return Provider.SqlServerHelper.ExecuteScalar(this.sqlServerProvider.DBConnectionString, CommandType.Text, sql, null);
            }
            catch (Exception ex)
            {
                throw new DataAccessException("执行查询数据异常", sql, ex);
            }
            finally
            {
                this.Dispose();
            }
        }

        /// <summary>
        /// Each call adds one more handler to the provider's static OnTableChanage event before
        /// registering the table, and UnRegisterDependencyTable removes one. A registration error
        /// is logged and reported as false rather than thrown.
        /// </summary>
        bool IDataBaseBuilder.RegisterDependencyTable(string tabName)
        {
            try
            {
                Provider.SqlServerHelper.OnTableChanage += new EventHandler(SqlServerHelper_OnTableChanage); 
                return Provider.SqlServerHelper.RegisterDependencyTable(this.sqlServerProvider.DBConnectionString, tabName);
            }
            catch (Exception ex)
            {
                LogManager.Logger.Instance.Error("注册监听表错误", ex);
                return false;
            }
        }

        /// <summary>
        /// Relays a provider change to the shared handlers, passing the original sender but null
        /// event args.
        /// </summary>
        void SqlServerHelper_OnTableChanage(object sender, System.EventArgs e)
        {
            if (DataBaseBuilder.DoTableChanage != null)
            {
                DataBaseBuilder.DoTableChanage(sender, null);
            }
        }

        bool IDataBaseBuilder.UnRegisterDependencyTable(string tabName)
        {
            Provider.SqlServerHelper.OnTableChanage -= new EventHandler(SqlServerHelper_OnTableChanage);
            return Provider.SqlServerHelper.UnRegisterDependencyTable(tabName);
        }


        /// <summary>
        /// Returns the first result table; failures come back as DataAccessException with the SQL
        /// text.
        /// </summary>
        private DataTable QueryTable(string sql, params SqlParameter[] parameters)
        {
            try
            {
                return Provider.SqlServerHelper.ExecuteDataSet(this.sqlServerProvider.DBConnectionString, CommandType.Text, sql, parameters).Tables[0];
            }
            catch (Exception ex)
            {
                throw new DataAccessException("执行查询数据异常", sql, ex);
            }
        }

        public System.Data.DataTable GetALLTables()
        {
            return QueryTable("SELECT TABLE_SCHEMA, TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_NAME");
        }

        public System.Data.DataTable GetAllViews()
        {
            return QueryTable("SELECT TABLE_SCHEMA, TABLE_NAME FROM INFORMATION_SCHEMA.VIEWS ORDER BY TABLE_NAME");
        }

        public System.Data.DataTable GetAllProcs()
        {
            return QueryTable("SELECT ROUTINE_SCHEMA, ROUTINE_NAME FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_TYPE = 'PROCEDURE' ORDER BY ROUTINE_NAME");
        }

        public System.Data.DataTable GetPackages()
        {
            throw new NotImplementedException();
        }

        public System.Data.DataTable GetColumnByTabName(string tabName)
        {
            return QueryTable("SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tabName ORDER BY ORDINAL_POSITION",
                new SqlParameter("@tabName", tabName));
        }


        public IDataParameter CreateParameter()
        {
            return new SqlParameter();
        }

        public IDataParameter CreateParameter(string name, object value)
        {
            return new SqlParameter(name, value);
        }

        public IDataParameter[] GetProcedureParameter(string spName)
        {
            DataTable dt = QueryTable("SELECT P.PARAMETER_NAME, P.PARAMETER_MODE FROM INFORMATION_SCHEMA.PARAMETERS P JOIN INFORMATION_SCHEMA.ROUTINES R"
                + " ON R.SPECIFIC_SCHEMA = P.SPECIFIC_SCHEMA AND R.SPECIFIC_NAME = P.SPECIFIC_NAME WHERE R.ROUTINE_NAME = @spName ORDER BY P.ORDINAL_POSITION",
                new SqlParameter("@spName", spName));
            List<IDataParameter> parameters = new List<IDataParameter>();
            foreach (DataRow row in dt.Rows)
            {
                string mode = row[1].ToString();
                ParameterDirection direction = mode == "OUT" ? ParameterDirection.Output : mode == "INOUT" ? ParameterDirection.InputOutput : ParameterDirection.Input;
                parameters.Add(new SqlParameter { ParameterName = row[0].ToString(), Direction = direction });
            }
            return parameters.ToArray();
        }

        public List<string> GetAllProcsIncodePackage()
        {
            throw new NotImplementedException();
        }
    }
}
