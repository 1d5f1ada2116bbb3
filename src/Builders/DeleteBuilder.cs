/*
 * Builds and runs a single-table DELETE. Delete sets the table and each Where adds a condition
 * column and value. Execute formats DELETE_TEXT, binds the condition values through
 * GetCUDParameters, and runs the statement either on its own connection or inside a caller's
 * SqlTransaction. Whatever the outcome, Execute then clears the table and conditions, so the
 * instance can build the next statement.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using QWPlatform.SystemLibrary;
using System.Data;
using QWPlatform.SQLServerDataAccess.Provider;
using QWPlatform.DataIntface.Builders;
using QWPlatform.DataIntface;
namespace QWPlatform.SQLServerDataAccess.Builders
{
    /// <summary>
    /// 使用SqlSercer执行删除数据词典的实现类
    /// </summary>
    public class DeleteBuilder : BuilderBase, IDeleteBulider, IDisposable
    {

        /// <summary>
        /// 构建插入语句的临时实例
        /// </summary>
        public DeleteBuilder()
        {
        }

        /// <summary>
        /// 存储数据层数据库连接
        /// </summary>
        /// <param name="conStr"></param>
        public DeleteBuilder(object conStr)
        {
            // Only this constructor sets up the provider; an instance made with the parameterless
            // constructor has no connection string for Execute.
            sqlServerProvider = new SqlServerProvider();
            sqlServerProvider.DBConnectionString = conStr.ToString();

        }

        #region 创建


        /// <summary>
        /// 指定删除数据的表
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public IDeleteBulider Delete(string table)
        {
            tableName = table;
            return this;
        }

        /// <summary>
        /// 指定数据表的条件列
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public IDeleteBulider Where(string key, object val)
        {
            where.Add(key, val);
            return this;
        }

        #endregion



        /// <summary>
        /// 在此批操作执行数据删除
        /// </summary>
        /// <returns></returns>
        public int Execute()
        {
            return Execute(null);
        }

        /// <summary>
        /// 在此批操作执行，以支持可能的事务需要
        /// </summary>
        /// <param name="trans">指定的事务</param>
        /// <returns></returns>
        public int Execute(ITransaction trans)
        {
            // Conditions are joined with ' AND ' and given the '@' prefix, matching the names
            // GetCUDParameters uses. Where relies on Dictionary.Add, so naming one column twice
            // throws before Execute is reached.
            string where_sql = where.Keys.ToList<string>().ToWhereString(" AND ", "@");
            string sql = string.Format(DELETE_TEXT, tableName, where_sql);
            SqlParameter[] parameters = GetCUDParameters();

            try
            {
                if (trans == null)
                {
                    return QWPlatform.SQLServerDataAccess.Provider.SqlServerHelper.ExecuteNonQuery(sqlServerProvider.DBConnectionString, CommandType.Text, sql, parameters);
                }
                else
                {
                    // Stored in the base field that TransCommit reads. A transaction object that
                    // is not a SqlTransaction fails here, and that failure is wrapped below like
                    // the others.
                    sqlServerTrans = trans.TransObject as SqlTransaction;
                    if (sqlServerTrans == null)
                    {
                        throw new Exception("转换SqlServer事务错误");
                    }
                    return QWPlatform.SQLServerDataAccess.Provider.SqlServerHelper.ExecuteNonQuery(sqlServerTrans, CommandType.Text, sql, parameters);
                }
            }
            catch (Exception e)
            {
                throw new SystemLibrary.DataAccessException("数据表删除错误", tableName, e);
            }
            finally
            {
                // Runs DeleteBuilder.Dispose even on failure, so conditions never carry over to
                // the next statement.
                Dispose();
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public new void Dispose()
        {
            tableName = string.Empty;
            where.Clear();

        }
    }
}
