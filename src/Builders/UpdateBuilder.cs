/*
 * Collects a target table, SET values and WHERE values, then composes and runs one parameterized
 * UPDATE against SQL Server. It runs either on its own connection or inside a caller's
 * SqlTransaction. Execute builds the SET and WHERE fragments from the collected column names,
 * takes the parameter array from the base class, and clears all state in finally so the builder
 * can be reused.
 */
using System;
using QWPlatform.DataIntface.Builders;
using QWPlatform.SystemLibrary;
using System.Linq;
using QWPlatform.DataIntface;
using System.Data.SqlClient;
using System.Data;

namespace QWPlatform.SQLServerDataAccess.Builders
{
    public class UpdateBuilder : BuilderBase, IUpdateBuilder
    {
        /// <summary>
        /// update table set col=@col,col2=@col2 where col3=@col3 and col4 =@col4
        /// </summary>
        public UpdateBuilder()
        {
        }

        public UpdateBuilder(object conStr)
        {
            this.sqlServerProvider = new Provider.SqlServerProvider();
            this.sqlServerProvider.DBConnectionString = conStr.ToString();

        }
        public IUpdateBuilder Update(string table)
        {
            this.tableName = table;
            return this;
        }

        public IUpdateBuilder Column(string column, object val)
        {
            this.columns.Add(column, val);
            return this;
        }

        public IUpdateBuilder Where(string column, object val)
        {
            this.where.Add(column, val);
            return this;
        }

        public int Execute()
        {
            return this.Execute(null);
        }

        public int Execute(ITransaction trans)
        {
            string setString = this.columns.Keys.ToList().ToUpdateSetString(",", "@");
            string where = this.where.Keys.ToList().ToWhereString(this.columns.Keys.ToList(), " AND ", "@");

            var sql = string.Format(UPDATE_TEXT,this.tableName, setString, where);
            SqlParameter[] parameters = this.GetCUDParameters();
            // An empty WHERE is only logged as a warning; the statement still runs and updates
            // every row of the table.
            if (String.IsNullOrEmpty(where))
            {
                LogManager.Logger.Instance.Warn("警告全表更新,更新未带条件, 更新表名称:【" + this.tableName + "】");
            }
            try
            {
                int val = 0;
                if (trans == null)
                {
                    val = Provider.SqlServerHelper.ExecuteNonQuery(this.sqlServerProvider.DBConnectionString, CommandType.Text, sql, parameters);
                }
                else
                {
                    // A transaction whose TransObject is not a SqlTransaction fails here and
                    // surfaces as DataAccessException carrying the table name.
                    this.sqlServerTrans = trans.TransObject as SqlTransaction;
                    if (this.sqlServerTrans == null)
                    {
                        throw new Exception("转换SqlServer事务错误");
                    }
                    val = Provider.SqlServerHelper.ExecuteNonQuery(this.sqlServerTrans, CommandType.Text, sql, parameters);
                }
                return val;
            }
            catch (Exception ex)
            {
                throw new DataAccessException("执行更新数据表异常", this.tableName, ex);
            }
            finally
            {
                this.Dispose();
            }
        }

        #region Dispose

        /// <summary>
        /// Called in finally after every Execute, whether it succeeds or fails, so values from one
        /// update never carry into the next.
        /// </summary>
        public void Dispose()
        {
            this.columns.Clear();
            this.where.Clear();
            this.tableName = string.Empty;
        }

        #endregion
    }
}
