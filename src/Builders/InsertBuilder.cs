/*
 * Builds and runs a single-table INSERT. Insert sets the table and Column collects column values.
 * Execute formats INSERT_TEXT from the collected names and '@' placeholders, binds the values
 * through GetCUDParameters, and runs it on a new connection or inside a caller's SqlTransaction,
 * clearing its state afterwards. BulkToDB bypasses that path and copies a whole DataTable through
 * SqlBulkCopy.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using QWPlatform.SystemLibrary;
using System.Data;

using QWPlatform.SQLServerDataAccess.Provider;

using QWPlatform.DataIntface.Builders;
using QWPlatform.DataIntface;
namespace QWPlatform.SQLServerDataAccess.Builders
{
    /// <summary>
    /// sqlserver数据插入构造类
    /// </summary>
    public class InsertBuilder : BuilderBase, IInsertBuilder, IDisposable
    {
        /// <summary>
        /// 构建插入语句的临时实例
        /// </summary>
        public InsertBuilder()
        {
        }

        /// <summary>
        /// 实例化插入构造器，并指定连接键
        /// </summary>
        /// <param name="conStr">连接字符串</param>
        public InsertBuilder(object conStr)
        {
            // As in DeleteBuilder, only this constructor creates the provider that Execute and
            // BulkToDB use.
            sqlServerProvider = new SqlServerProvider();
            sqlServerProvider.DBConnectionString = conStr.ToString();

        }

        #region 创建


        /// <summary>
        /// 指定插入数据表
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public IInsertBuilder Insert(string table)
        {
            tableName = table;
            return this;
        }

        /// <summary>
        /// 指定插入的数据列
        /// </summary>
        /// <param name="column"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public IInsertBuilder Column(string column, object val)
        {
            // A repeated column is ignored: Column("A", 1) followed by Column("A", 2) inserts 1.
            if (!columns.ContainsKey(column))
            {
                columns.Add(column, val);
            }
            return this;
        }

        #endregion

        /// <summary>
        /// 执行数据插入操作
        /// </summary>
        /// <returns></returns>
        public int Execute()
        {
            return Execute(null);
        }

        /// <summary>
        /// 执行数据插入操作，并指定使用的事务(如果不使用事务请使用 Execute()函数)
        /// </summary>
        /// <param name="trans">可执行的事务句柄</param>
        /// <returns></returns>
        public int Execute(ITransaction trans)
        {
            // Both lists come from the same unchanged dictionary, so names and placeholders
            // enumerate in the same order and line up position by position.
            string column = columns.Keys.ToList<string>().ToSplitString(",", "");
            string param = columns.Keys.ToList<string>().ToSplitString(",", "@");

            string sql = string.Format(INSERT_TEXT, tableName, column, param);
            SqlParameter[] parameters = GetCUDParameters();
            try
            {

                if (trans == null)
                {
                    return QWPlatform.SQLServerDataAccess.Provider.SqlServerHelper.ExecuteNonQuery(sqlServerProvider.DBConnectionString, CommandType.Text, sql, parameters);
                }
                else
                {

                    // Kept in the base field for TransCommit; Execute itself never commits.
                    sqlServerTrans = trans.TransObject as SqlTransaction;
                    if (sqlServerTrans == null)
                    {
                        throw new Exception("转换Sqlserver事务错误");
                    }

                    return QWPlatform.SQLServerDataAccess.Provider.SqlServerHelper.ExecuteNonQuery(sqlServerTrans, CommandType.Text, sql, parameters);
                }

            }
            catch (Exception e)
            {
                throw new SystemLibrary.DataAccessException("插入数据表异常", tableName, e);
            }
            finally
            {
                // Clears columns, where and the table even when the insert fails, so the next
                // Insert starts empty.
                Dispose();
            }
        }


        /// <summary>
        /// 批量复制到数据表
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="targetTable"></param>
        /// <returns></returns>
        public int BulkToDB(DataTable dt, string targetTable)
        {
            // Writes dt directly, without using or clearing the table and columns set through
            // Insert and Column. The result is the DataTable's row count.
            return SqlServerHelper.BulkToDB(sqlServerProvider.DBConnectionString, dt, targetTable);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public new void Dispose()
        {
            columns.Clear();
            where.Clear();
            tableName = string.Empty;

        }
    }
}
