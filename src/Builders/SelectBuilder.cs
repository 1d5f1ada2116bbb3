/*
 * Builds a SELECT statement from accumulated pieces (tables, columns, AND and OR conditions, named
 * parameters, grouping, ordering and optional paging) and runs it against SQL Server. The result
 * comes back as a table, a single converted value, an existence test or an open reader. The fluent
 * methods only append to lists held by the base class; BuilderSqlAndParameters turns them into the
 * final text, the count query and the SqlParameter array at execution time. Every execution path
 * clears that state through Dispose, so one instance can be reused for a fresh query, one at a
 * time.
 */
using System;
using System.Data;
using System.Collections.Generic;
using QWPlatform.DataIntface.Builders;
using QWPlatform.SystemLibrary;
using System.Linq;
using QWPlatform.DataIntface;
using System.Data.SqlClient;

namespace QWPlatform.SQLServerDataAccess.Builders
{
    public class SelectBuilder : BuilderBase, ISelectBuilder
    {
        public SelectBuilder()
        {
        }

        public SelectBuilder(object conStr)
        {
            this.sqlServerProvider = new Provider.SqlServerProvider();
            this.sqlServerProvider.DBConnectionString = conStr.ToString();
        }

        #region Handler.QueryBuilder Members

        public ISelectBuilder From(string table)
        {
            // A table name is listed once; adding the same name twice keeps a single entry in the
            // FROM list.
            if (!this.tables.Contains(table))
            {
                this.tables.Add(table);
            }
            return this;
        }

        public ISelectBuilder Columns(string columnName)
        {
            if (!this.queryColumns.Contains(columnName))
            {
                this.queryColumns.Add(columnName);
            }
            return this;
        }

        /// <summary>
        /// Unlike the single-column overload, this one does not skip names already present, so
        /// duplicates reach the column list.
        /// </summary>
        public ISelectBuilder Columns(params string[] columnNames)
        {
            this.queryColumns.AddRange(columnNames);
            return this;
        }

        /// <summary>
        /// Takes raw condition text for the AND group; it is rejected with DataColumnException only
        /// when the exact same text is already among the selected columns.
        /// </summary>
        public ISelectBuilder Where(string column)
        {
            if (!this.queryColumns.Contains(column))
            {
                this.queryAndWhere.Add(column);
            }
            else
            {
                throw new DataColumnException("数据列重复异常:" + column, "SelectBuilder", new Exception("数据列重复异常：" + column));
            }
            return this;
        }

        public ISelectBuilder Where(string column, object val)
        {
            // Builds "col=@col"; the parameter is stored under the bare column name, as OrWhere
            // does.
            this.Where(string.Format("{0}=@{0}", column));
            this.Parameters(column, val);
            return this;
        }

        public ISelectBuilder OrWhere(string column, object val)
        {
            this.OrWhere(string.Format("{0}=@{0}", column));
            this.Parameters(column, val);
            return this;
        }

        /// <summary>
        /// Raw condition text for the OR group, with no duplicate check.
        /// </summary>
        public ISelectBuilder OrWhere(string column)
        {
            this.queryOrWhere.Add(column);
            return this;
        }

        public ISelectBuilder Parameters(string pName, object val)
        {
            if (!this.parameters.ContainsKey(pName))
            {
                this.parameters.Add(pName, val);
            }
            return this;
        }

        public ISelectBuilder GroupBy(string column)
        {
            if (!this.groupByColumns.Contains(column))
            {
                this.groupByColumns.Add(column);
            }
            return this;
        }

        /// <summary>
        /// Unlike GroupBy, repeats are kept. When paging, these columns replace pageColumnName as
        /// the ordering.
        /// </summary>
        public ISelectBuilder OrderBy(string column)
        {
            this.orderByColumns.Add(column);
            return this;
        }

        /// <summary>
        /// 一定要包含其作为字段
        /// </summary>
        public ISelectBuilder Paging(int startPage, int pageSize)
        {
            // Paging applies only when both values are above zero; zero or a negative number in
            // either returns the whole result.
            this.startPage = startPage;
            this.pageSize = pageSize;
            return this;
        }

        public ISelectBuilder PagingColumnName(string colName)
        {
            this.pageColumnName = colName;
            return this;
        }

        public System.Data.DataTable Select()
        {
            return this.Select(false, 0);
        }

        bool UseTotalPageCount = false;
        /// <summary>
        /// Sets the count flag before delegating. The total is read from _page_total afterwards,
        /// which Dispose leaves untouched.
        /// </summary>
        public System.Data.DataTable Select(out int total)
        {
            this.UseTotalPageCount = true;
            var dt = this.Select(false, 0);
            total = this._page_total;
            return dt;   
        }

        /// <summary>
        /// Builds the text, runs the count query for paged requests that asked for it, then fetches
        /// the rows. Any failure becomes DataAccessException with the main SQL, and Dispose runs in
        /// finally either way.
        /// </summary>
        public System.Data.DataTable Select(bool useCache, int hourTime)
        {
            string sql = String.Empty;
            string totalSql = String.Empty;
            SqlParameter[] parameters = null;
            this.BuilderSqlAndParameters(out sql, out totalSql, out parameters);
            try
            {
                // The total count runs only for paged queries; unpaged, it is the number of rows
                // returned.
                if (this.pageSize > 0 && this.startPage > 0)
                {
                    if (this.UseTotalPageCount)
                    {
                        this._page_total = this.SelectScalr(totalSql, parameters);
                    }
                }
              DataTable dt =this.QueryTable(sql, parameters);
              if (!(this.pageSize > 0 && this.startPage > 0))
              {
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
        /// Converts the first column of the first row with Convert.ChangeType, so a stored int can
        /// come back as a long or a string. A null or DBNull result gives default(T), for example 0
        /// for int. A failed conversion is logged and rethrown.
        /// </summary>
        public T Select<T>()
       {
            string sql = String.Empty;
            string totalSql = String.Empty;
            SqlParameter[] parameters;

            this.BuilderSqlAndParameters(out sql, out totalSql, out parameters);
            // Built, so the builder's state is cleared for the next query.
            this.Dispose();
            object val = this.ExecuteScalar(sql, parameters);
            if (val != null && val != DBNull.Value)
            {
                try
                {
                    return (T)System.Convert.ChangeType(val, typeof(T));
                }
                catch (Exception ex)
                {
                    LogManager.Logger.Instance.Error("查询对象转换出错,Select<T>:", ex);
                    throw ex;
                }
            }
            return default(T);
       }

        /// <summary>
        /// Fetches the whole result and reports whether it has any row; provider errors propagate
        /// without wrapping.
        /// </summary>
        public bool Exists()
        {
            string sql = String.Empty;
            string totalSql = String.Empty;
            SqlParameter[] parameters;
            this.BuilderSqlAndParameters(out sql, out totalSql, out parameters);
            this.Dispose();
            DataTable dt = this.QueryTable(sql, parameters);
            if (dt != null && dt.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        public IDataReader DataReader()
        {
            string sql = String.Empty;
            string totalSql = String.Empty;
            SqlParameter[] parameters = null;

            this.BuilderSqlAndParameters(out sql, out totalSql, out parameters);
            try
            {
                if (this.UseTotalPageCount)
                {
                    this._page_total = this.SelectScalr(totalSql, parameters);
                }

                // The reader is returned open; the caller owns it and must close it. The builder's
                // state is cleared.
                return Provider.SqlServerHelper.ExecuteReader(this.sqlServerProvider.DBConnectionString, CommandType.Text, sql, parameters);
            }
            finally
            {
                this.Dispose();
            }
        }
        #endregion

        #region core method

        /// <summary>
        /// Returns null when the provider gives no data set or no tables; Select then records a
        /// total of 0.
        /// </summary>
        private DataTable QueryTable(string sql, SqlParameter[] parameters)
        {
            var ds = Provider.SqlServerHelper.ExecuteDataSet(this.sqlServerProvider.DBConnectionString, CommandType.Text, sql, parameters);
            if (ds != null && ds.Tables.Count > 0)
            {
                return ds.Tables[0];
            }
            return null;
        }

        private object ExecuteScalar(string sql, SqlParameter[] parameters)
        {
            return Provider.SqlServerHelper.ExecuteScalar(this.sqlServerProvider.DBConnectionString, CommandType.Text, sql, parameters);
        }

        private void BuilderSqlAndParameters(out string sql, out string totalsql, out SqlParameter[] parameters)
        {
            int startIndex = 0;
            bool isPage = false;
            string tableString = this.tables.ToSplitString(",", "");
            string columnString = this.queryColumns.ToSplitString(",", "");
            string andWhere = this.queryAndWhere.ToSplitString(" AND ", "");
            string orWhere = this.queryOrWhere.ToSplitString(" OR ", "");
            string groupby = this.groupByColumns.ToSplitString(",", "");
            string orderBy = this.orderByColumns.ToSplitString(",", "");

            // Example: page 3 with a page size of 20 gives startIndex 40, the number of rows
            // skipped before the page.
            if (this.startPage > 0 && this.pageSize > 0)
            {
                startIndex = (this.startPage - 1) * this.pageSize;
                isPage = true;
            }
            sql = string.Format(SELECT_TEXT, columnString, tableString);
            if (!string.IsNullOrEmpty(andWhere) || !string.IsNullOrEmpty(orWhere))
            {
                sql += " WHERE ";
                if (!string.IsNullOrEmpty(andWhere) && !string.IsNullOrEmpty(orWhere))
                {
                    sql += andWhere + " OR " + orWhere;
                }
                else if (!string.IsNullOrEmpty(andWhere))
                {
                    sql += andWhere;
                }
                else
                {
                    sql += orWhere;
                }
            }
            if (!string.IsNullOrEmpty(groupby))
            {
                sql += " GROUP BY " + groupby;
            }
            if (!string.IsNullOrEmpty(orderBy))
            {
                sql += " ORDER BY " + orderBy;
            }
            // The count query wraps the unpaged text, including GROUP BY and ORDER BY, so it
            // counts every match rather than one page.
            totalsql = string.Format(PAGESQLTOTAL, sql);
            if (isPage)
            {
                // Ordering for the paged wrapper is the ORDER BY columns joined by commas if there
                // are any, otherwise pageColumnName; pageColumnName is also passed to the template
                // on its own.
                string orderstr = this.pageColumnName;
                if (orderByColumns.Count > 0)
                {
                    orderstr = string.Join(",", orderByColumns);
                }
                else
                {
                    orderstr = pageColumnName;
                }
                sql = string.Format(PAGESQL, this.pageSize, sql, startIndex, this.pageColumnName, orderstr);
            }
            // The page query and the count query both run with this one array.
            parameters = this.GetSelectParameters();
        }

        /// <summary>
        /// Resets everything the fluent methods filled, plus the paging values and the count flag.
        /// pageColumnName and _page_total are kept; the latter lets Select(out total) still read
        /// the total after this runs in finally.
        /// </summary>
        public void Dispose()
        {
            this.queryColumns.Clear();
            this.tables.Clear();
            this.queryAndWhere.Clear();
            this.parameters.Clear();
            this.queryOrWhere.Clear();
            this.groupByColumns.Clear();
            this.orderByColumns.Clear();
            this.pageSize = 0;
            this.startPage = 0;
            UseTotalPageCount = false;
        }

        #endregion
    }
}
