/*
 * Runs caller-written SQL text against SQL Server with named parameters, optional paging, and an
 * optional caller transaction for non-queries. The fluent methods only store the text and
 * parameters. Each terminal call (Select, Select<T>, Exists, Execute, DataReader) builds the paged
 * or plain statement, converts the stored parameters, executes through the provider helper and
 * resets the builder in finally. Paging wraps the whole text in the base PAGESQL template and
 * counts rows with PAGESQLTOTAL.
 */
using System;
using QWPlatform.DataIntface.Builders;
using System.Data;
using QWPlatform.SystemLibrary;
using QWPlatform.DataIntface;
using System.Data.SqlClient;

namespace QWPlatform.SQLServerDataAccess.Builders
{
    public class SqlBuilder : BuilderBase, ISqlBuilder
    {
        public SqlBuilder()
        {

        }

        public SqlBuilder(object conStr)
        {
            this.sqlServerProvider = new Provider.SqlServerProvider();
            this.sqlServerProvider.DBConnectionString = conStr.ToString();
        }

        #region  Fields

        string sqlText = "";
        

        #endregion
        #region  ISqlBuilder members
        /// <summary>
        /// Replaces any earlier text, so only the last call counts.
        /// </summary>
        public ISqlBuilder SqlText(string sql)
        {
            this.sqlText = sql;
            return this;
        }
        /// <summary>
        /// Duplicate names are ignored, and the first value is kept.
        /// </summary>
        public ISqlBuilder Parameters(string pName, object value)
        {
            if (!this.parameters.ContainsKey(pName))
            {
                this.parameters.Add(pName, value);
            }
            return this;
        }
        /// <summary>
        /// There is no duplicate check here: the value is added directly instead of being skipped
        /// as in the name/value overload.
        /// </summary>
        public ISqlBuilder Parameters(IDataParameter para)
        {
            if (para != null)
            {
                this.parameters.Add(para.ParameterName, para.Value);
            }
            return this;
        }
        /// <summary>
        /// Each parameter's name and value are copied in; only a null array is skipped.
        /// </summary>
        public ISqlBuilder Parameters(IDataParameter[] paras)
        {
            if (paras != null)
            {
                foreach (IDataParameter para in paras)
                {
                    this.parameters.Add(para.ParameterName, para.Value);
                }
            }
            return this;
        }

        public ISqlBuilder Paging(int startPage, int pageSize)
        {
            this.startPage = startPage;
            this.pageSize = pageSize;
            return this;
        }
        public ISqlBuilder PagingColumnName(string colName)
        {
            this.pageColumnName = colName;
            return this;
        }

        public DataTable Select()
        {
            return this.Select(false, 0);
        }

        bool UseTotalPageCount = false;
        /// <summary>
        /// The total comes from the count query when paged, or from the returned row count when
        /// not.
        /// </summary>
        public System.Data.DataTable Select(out int total)
        {
            this.UseTotalPageCount = true;
            var dt = this.Select(false, 0);
            total = this._page_total;
            return dt;
        }

        /// <summary>
        /// Paging applies only when both startPage and pageSize are positive. The count query runs
        /// only when paged and when requested through Select(out total).
        /// </summary>
        public DataTable Select(bool useCache, int hourTime)
        {
            int startIndex = 0;
            bool isPage = false;
            if (this.startPage > 0 && this.pageSize > 0)
            {
                // For example, page 2 of 10 skips the first 10 rows.
                startIndex = (this.startPage - 1) * this.pageSize;
                isPage = true;
            }
            var para = this.GetSelectParameters();
            string sql = String.Empty;
            string totalSql = String.Empty;
            if (isPage)
            {
                // Ordering for the wrapper is the joined order-by columns if the base holds any,
                // otherwise pageColumnName.
                string orderstr = this.pageColumnName;
                if (orderByColumns.Count > 0)
                {
                    orderstr = string.Join(",", orderByColumns);
                }
                else
                {
                    orderstr = pageColumnName;
                }
                sql = string.Format(PAGESQL, this.pageSize, this.sqlText, startIndex, this.pageColumnName, orderstr);
                // The count query wraps the caller's text unchanged, so it counts all matching
                // rows, not one page.
                totalSql = string.Format(PAGESQLTOTAL, this.sqlText);
            }
            else
            {
                sql = this.sqlText;
            }
            try
            {
                if (isPage)
                {
                    if (this.UseTotalPageCount)
                    {
                        this._page_total = this.SelectScalr(totalSql, para);
                    }
                }
                DataTable dt = this.QueryTable(sql, para);
                if (!isPage)
                {
                    // Unpaged, every row is returned, so the total is their count.
                    this._page_total = dt == null ? 0 : dt.Rows.Count;
                }
                return dt;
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
        /// Returns null when no table comes back; an unpaged total is then 0.
        /// </summary>
        private DataTable QueryTable(string sql, SqlParameter[] parameters)
        {
            var ds = Provider.SqlServerHelper.ExecuteDataSet(this.sqlServerProvider.DBConnectionString, CommandType.Text, sql, parameters);
            if (ds !=null && ds.Tables.Count >0)
            {
                return ds.Tables[0];
            }
            return null;
        }
        /// <summary>
        /// Uses a direct unboxing cast, so T must be the exact runtime type of the scalar. An int
        /// column read as long throws InvalidCastException, which surfaces as DataAccessException.
        /// Paging is not applied here, and a null or DBNull result gives default(T).
        /// </summary>
        public T Select<T>()
        {
            SqlParameter[] para = this.GetSelectParameters();
            try
            {
                object val = Provider.SqlServerHelper.ExecuteScalar(this.sqlServerProvider.DBConnectionString, CommandType.Text, this.sqlText, para);
                if (val != null && val != DBNull.Value)
                {
                    return (T)val;
                }
                return default(T);
            }
            catch (Exception ex)
            {
                throw new DataAccessException("执行查询数据异常", this.sqlText, ex);
            }
            finally
            {
                this.Dispose();
            }
        }

        /// <summary>
        /// Runs the text as given, without paging, and reads at most the first row.
        /// </summary>
        public bool Exists()
        {
            SqlParameter[] para = this.GetSelectParameters();
            try
            {
                var reader = Provider.SqlServerHelper.ExecuteReader(this.sqlServerProvider.DBConnectionString, CommandType.Text, this.sqlText, para);
                // The reader is closed, and with it its connection, whether or not a row is found.
                if (reader != null && reader.Read())
                {
                    reader.Close();
                    return true;
                }
                if (reader != null)
                {
                    reader.Close();
                }
                return false;
            }
            catch (Exception ex)
            {
                throw new DataAccessException("执行查询数据异常", this.sqlText, ex);
            }
            finally
            {
                this.Dispose();
            }
        }

        public int Execute()
        {
            return this.Execute(null);
        }

        /// <summary>
        /// With no transaction, the helper runs the statement on its own connection from the
        /// connection string. With one, TransObject must be a SqlTransaction or the call fails; the
        /// statement then joins that transaction, and commit or rollback is left to the caller.
        /// Returns the count the helper reports.
        /// </summary>
        public int Execute(ITransaction trans)
        {
            try
            {
                SqlParameter[] para = this.GetSelectParameters();
                int val = 0;

                if (trans == null)
                {
                    val = Provider.SqlServerHelper.ExecuteNonQuery(this.sqlServerProvider.DBConnectionString,CommandType.Text,this.sqlText,para);
                }
                else
                {
                    this.sqlServerTrans = trans.TransObject as SqlTransaction;
                    if (this.sqlServerTrans == null)
                    {
                        throw new Exception("转换SQLServer事务错误");
                    }
                    val = Provider.SqlServerHelper.ExecuteNonQuery(this.sqlServerTrans, CommandType.Text, this.sqlText, para);
                }
                return val;
            }
            catch (Exception ex)
            {
                throw new DataAccessException("执行查询数据异常", this.sqlText, ex);
            }
            finally
            {
                this.Dispose();
            }
        }

        /// <summary>
        /// The paged or plain text comes from BuilderSQL, so the reader gets the same paging
        /// wrapper as Select.
        /// </summary>
        public IDataReader DataReader()
        {
            string sql = String.Empty;
            string totalSql = String.Empty;
            this.BuilderSQL(out totalSql, out sql);
            SqlParameter[] parameters = this.GetSelectParameters();

            try
            {
                if (this.UseTotalPageCount)
                {
                    this._page_total = this.SelectScalr(totalSql, parameters);
                }

                // The reader stays open for the caller to close; the builder's state is cleared.
                return Provider.SqlServerHelper.ExecuteReader(this.sqlServerProvider.DBConnectionString, CommandType.Text, sql, parameters);
            }
            finally
            {
                this.Dispose();
            }
        }

        #region Dispose

        /// <summary>
        /// Clears the text, parameters, paging values and count flag; pageColumnName and
        /// _page_total persist.
        /// </summary>
        public void Dispose()
        {
            this.sqlText = String.Empty;
            this.parameters.Clear();
            this.startPage = 0;
            this.pageSize = 0;
            this.UseTotalPageCount = false;
        }

        #endregion


        #endregion
        public ISqlBuilder OracleOptimizer(string text)
        {
            throw new NotImplementedException("oralce的专用优化器");
        }

        #region others

        /// <summary>
        /// The out order is totalSql first, then sql. Unpaged, totalSql is empty and sql is the
        /// caller's text; for example, startPage 1 with pageSize 10 gives startIndex 0.
        /// </summary>
        private void BuilderSQL(out string totalSql, out string sql)
        {
            int startIndex = 0;
            bool isPage = false;
            if (this.startPage > 0 && this.pageSize > 0)
            {
                startIndex = (this.startPage - 1) * this.pageSize;
                isPage = true;
            }
            if (isPage)
            {
                string orderstr = this.pageColumnName;
                if (orderByColumns.Count > 0)
                {
                    orderstr = string.Join(",", orderByColumns);
                }
                else
                {
                    orderstr = pageColumnName;
                }
                sql = string.Format(PAGESQL, this.pageSize, this.sqlText, startIndex, this.pageColumnName, orderstr);
                totalSql = string.Format(PAGESQLTOTAL, this.sqlText);
            }
            else
            {
                sql = this.sqlText;
                totalSql = string.Empty;
            }
        }

        #endregion
    }
}
