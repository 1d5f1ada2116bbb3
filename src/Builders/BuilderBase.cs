/*
 * Holds the shared state and helpers for the SQL Server statement builders. Subclasses fill in the
 * table name, column values and condition values, format one of the SQL templates here, and turn
 * the collected values into SqlParameter arrays with GetCUDParameters or GetSelectParameters. When
 * a caller supplies a transaction, the derived Execute stores it in sqlServerTrans, which
 * TransCommit commits before closing its connection. GetSQLMD5 derives a key from SQL text plus
 * the select parameters. SelectScalr runs a scalar query through SqlServerHelper and turns null
 * results into 0.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Collections.Concurrent;

using System.Data;
using QWPlatform.SQLServerDataAccess.Provider;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.Utils;
namespace QWPlatform.SQLServerDataAccess.Builders
{
    /// <summary>
    /// The fields are working state for a single statement, and DeleteBuilder and InsertBuilder
    /// clear theirs in their own Dispose. Those methods hide the empty Dispose here with new, so a
    /// call through a BuilderBase reference, such as the one in SelectScalr, runs this empty one.
    /// </summary>
    public abstract class BuilderBase : IDisposable
    {
        protected List<string> tables = new List<string>();
        /// <summary>
        /// Target table for the current statement; Delete or Insert sets it and the subclasses'
        /// Dispose resets it to empty.
        /// </summary>
        protected string tableName = string.Empty;
        protected string moduleName = string.Empty;


        //单表插入语句

        protected const string INSERT_TEXT = @"/*自动生成插入数据表SQL*/ INSERT INTO {0}({1}) VALUES({2})";

        //单表更新语句
        protected const string UPDATE_TEXT = @"/*自动生成更新表SQL*/ UPDATE {0} SET {1} WHERE {2}";

        //单表删除语句
        protected const string DELETE_TEXT = @"/*自动生成删除SQL*/ DELETE FROM {0} WHERE {1}";


        /// <summary>
        /// {0} is the column list and {1} the FROM source. TOP 100 PERCENT returns every row, but
        /// it lets the query keep an ORDER BY when it is placed as a derived table in PAGESQL or
        /// PAGESQLTOTAL, which SQL Server otherwise rejects.
        /// </summary>
        protected const string SELECT_TEXT = @"/*自动生成查询SQL*/ SELECT top 100 PERCENT {0} FROM {1} ";
        /// <summary>
        /// Pages without ROW_NUMBER, using the inner query {1} twice. Derived table B holds the {3}
        /// values of the first {2} rows ordered by {3}, and the left join with the IS NULL test
        /// drops those rows. TOP {0} then takes the next rows ordered by {4}. With {0}=10 and
        /// {2}=20 this yields rows 21 to 30, provided {3} is unique and orders the rows the same
        /// way as {4}.
        /// </summary>
        protected const string PAGESQL = @"SELECT TOP {0} A.* FROM ({1}) A LEFT JOIN(SELECT TOP {2} {3} FROM ({1}) A ORDER BY A.{3}) B ON A.{3} = B.{3} WHERE B.{3} IS NULL ORDER BY A.{4}";

        /// <summary>
        /// Wraps query {0} as a derived table and returns its row count in a single column, for
        /// working out the number of pages.
        /// </summary>
        protected const string PAGESQLTOTAL = @"/*SQL分页统计总行数*/ Select count(1) as 总行 From({0}) as CountTable";


        /// <summary>
        /// Rows of table [{2}] are numbered by ROW_NUMBER over the {1} ordering, the first {3} are
        /// skipped, and TOP {0} of the rest are kept; with {0}=10 and {3}=20, rows 21 to 30 come
        /// back. {2} is put in brackets, so it must be a bare table name.
        /// </summary>
        protected const string SELECT_TEXT_PAGE_SQL2005 = @"SELECT TOP {0} * FROM (SELECT ROW_NUMBER() OVER(ORDER BY {1}) AS ROWNUMBER,* FROM[{2}]) A WHERE ROWNUMBER > {3}";


        protected List<string> queryColumns = new List<string>();
        protected List<string> groupByColumns = new List<string>();
        protected List<string> orderByColumns = new List<string>();

        //起始页
        protected int startPage = 0;
        //每页大小
        protected int pageSize = 0;
        //总页数
        protected int _page_total = 0;
        protected string pageColumnName = "";

        /// <summary>
        /// Column-to-value pairs for the INSERT column list; GetCUDParameters turns each one into a
        /// parameter named by the key as given.
        /// </summary>
        protected Dictionary<string, object> columns = new Dictionary<string, object>();
        /// <summary>
        /// Condition column-to-value pairs for the WHERE clause. Their parameters get an '@'
        /// prefix, plus a '_1' suffix when the same key is also in columns.
        /// </summary>
        protected Dictionary<string, object> where = new Dictionary<string, object>();

        protected List<string> queryOrWhere = new List<string>();
        protected List<string> queryAndWhere = new List<string>();

        /// <summary>
        /// Values for SELECT statements, keyed by name without '@'; GetSelectParameters and
        /// GetSQLMD5 read them.
        /// </summary>
        protected Dictionary<string, object> parameters = new Dictionary<string, object>();

        /// <summary>
        /// 获取增删改语句使用的参数
        /// </summary>
        /// <returns></returns>
        protected SqlParameter[] GetCUDParameters()
        {
            List<SqlParameter> myParamters = new List<SqlParameter>();

            // Column values come first, in the dictionary's key order, then the conditions.
            columns.Keys.ToList().ForEach(key =>
            {
                object parm = columns[key];

                SqlParameter myParamter = new SqlParameter(key, parm);
                myParamters.Add(myParamter);

            });

            where.Keys.ToList().ForEach(key =>
            {
                object parm = where[key];

                // A key in both dictionaries, such as an UPDATE that sets Name and filters on
                // Name, would otherwise produce two parameters with one name. The condition copy
                // becomes @Name_1, so the statement text must refer to it by that name.
                if (columns.ContainsKey(key))
                {
                    SqlParameter myParamter = new SqlParameter("@" + key + "_1", parm);
                    myParamters.Add(myParamter);
                }
                else
                {
                    SqlParameter myParamter = new SqlParameter("@" + key, parm);
                    myParamters.Add(myParamter);
                }

            });

            return myParamters.ToArray();

        }

        /// <summary>
        /// 转换SqlServerDB类型
        /// </summary>
        /// <param name="dbType"></param>
        /// <returns></returns>
        protected SqlDbType ConvertToSqlDbType(DbType dbType)
        {
            // NVarChar is the fallback: AnsiString, AnsiStringFixedLength, String,
            // StringFixedLength and any DbType without a case below keep it.
            SqlDbType paramerDbType = SqlDbType.NVarChar;

            switch (dbType)
            {
                case DbType.AnsiString:
                case DbType.AnsiStringFixedLength:
                    break;

                case DbType.Binary:
                    //图像、文本或混合的二进制长度(文本与图像数据类型： 用于存储大型字符或二进制数据。 文本数据类型可包含超过 8 KB 的数据)
                    paramerDbType = SqlDbType.Binary;
                    break;

                //两个可能的值。
                case DbType.Boolean:
                    paramerDbType = SqlDbType.Bit;
                    break;

                case DbType.Byte:
                    //8 位无符号整数。 取值范围是 0 到 255。
                    paramerDbType = SqlDbType.TinyInt;
                    break;

                case DbType.Currency:
                    //-922,337,203,685,477.5808 到 922,337,203,685,477.5807 之间的货币值(money 数据类型： 表示货币或货币值)
                    paramerDbType = SqlDbType.Money;
                    break;

                case DbType.Date:
                    //将存储在 DateTime 结构中的日期值类型。 日期介于公历 1 年 1 月 1 日到 9999 年 12 月 31 日之间。
                    paramerDbType = SqlDbType.Date;
                    break;

                case DbType.DateTime:
                    //将存储在 DateTime 结构中的日期值或时间值类型。 日期介于公历 1 年 1 月 1 日到 9999 年 12 月 31 日之间；时间介于 0:00:00(午夜)到 23:59:59.997 之间。
                    paramerDbType = SqlDbType.DateTime;
                    break;

                case DbType.DateTime2:
                    paramerDbType = SqlDbType.DateTime2;
                    break;

                case DbType.DateTimeOffset:
                    paramerDbType = SqlDbType.DateTimeOffset;
                    break;

                case DbType.Decimal:
                    //-79,228,162,514,264,337,593,543,950,335 到 79,228,162,514,264,337,593,543,950,335 之间的值(Decimal 数据类型： 用于数值数据的固定精度和小数位数)
                    paramerDbType = SqlDbType.Decimal;
                    break;

                case DbType.Double:
                    //-1.79E+308 到 1.79E+308 之间的浮点型数字。
                    paramerDbType = SqlDbType.Float;
                    break;

                case DbType.Guid:
                    //Unique identifier 数据类型的值(唯一值类型： 包括十六进制数字和短划线的特殊数据类型，该数据类型在整个世界范围内具有唯一性)
                    paramerDbType = SqlDbType.UniqueIdentifier;
                    break;

                case DbType.Int16:
                    //用于 16 位有符号的整数类型。 取值范围是 -32768 到 32767。
                    paramerDbType = SqlDbType.SmallInt;
                    break;

                case DbType.Int32:
                    //用于 32 位有符号的整数类型。 取值范围是 -2147483648 到 2147483647。
                    paramerDbType = SqlDbType.Int;
                    break;

                case DbType.Int64:
                    //用于 64 位有符号的整数类型。 取值范围是 -9223372036854775808 到 9223372036854775807。
                    paramerDbType = SqlDbType.BigInt;
                    break;

                case DbType.Object:
                    //sql_variant 类型的值(将除 ntext、text、timestamp 和 sql_variant 外的各种数据类型值保存到 sql_variant 数据类型列中)
                    paramerDbType = SqlDbType.Variant;
                    break;

                // SByte maps to TinyInt like Byte. The unsigned types below map to the signed SQL
                // Server type of the same width: UInt16 to SmallInt, UInt32 to Int, UInt64 to
                // BigInt.
                case DbType.SByte:
                    paramerDbType = SqlDbType.TinyInt;
                    break;

                // Single shares Float with Double.
                case DbType.Single:
                    //-3.4E+38 到 3.4E+38 之间的浮点型数字。
                    paramerDbType = SqlDbType.Float;
                    break;

                case DbType.String:
                case DbType.StringFixedLength:
                    break;

                case DbType.Time:
                    //用“HH:MM:SS”格式表示一天中的某时间。
                    paramerDbType = SqlDbType.Time;
                    break;

                case DbType.UInt16:
                    paramerDbType = SqlDbType.SmallInt;
                    break;

                case DbType.UInt32:
                    paramerDbType = SqlDbType.Int;
                    break;

                case DbType.UInt64:
                    paramerDbType = SqlDbType.BigInt;
                    break;

                case DbType.VarNumeric:
                    //算法最大值为 10 的 28 次方减 1;数据范围为 -1038 -1 到 1038 -1。
                    paramerDbType = SqlDbType.Decimal;
                    break;

                case DbType.Xml:
                    //存储 xml 文档和片段的 xml 数据类型
                    paramerDbType = SqlDbType.Xml;
                    break;
            }

            return paramerDbType;

        }

        /// <summary>
        /// 获取选择语句使用的参数
        /// </summary>
        /// <returns></returns>
        protected SqlParameter[] GetSelectParameters()
        {
            List<SqlParameter> myParamters = new List<SqlParameter>();

            parameters.Keys.ToList().ForEach(key =>
            {
                object parm = parameters[key];

                // Each key gets the '@' prefix here, so keys in parameters are stored without it.
                SqlParameter myParamter = new SqlParameter("@" + key, parm);

                if (parm != null)
                {
                    // Only DateTime values get an explicit DbType, matched on the short type name.
                    // Other types, and null values, are left for SqlParameter to infer.
                    Type t = parm.GetType();
                    switch (t.Name)
                    {
                        case "DateTime":
                            myParamter.DbType = System.Data.DbType.DateTime;
                            break;
                        default:
                            break;
                    }
                }

                myParamters.Add(myParamter);


            });

            return myParamters.ToArray();
        }
        protected SqlTransaction sqlServerTrans;
        protected SqlServerProvider sqlServerProvider;
        /// <summary>
        /// Does nothing when no transaction was passed to Execute. After it runs, sqlServerTrans
        /// still refers to the finished transaction.
        /// </summary>
        protected void TransCommit()
        {
            if (sqlServerTrans != null)
            {
                // The transaction's connection is closed after commit, so this transaction cannot
                // be used again; it is taken first, as Connection is null once committed.
                SqlConnection conn = sqlServerTrans.Connection;
                sqlServerTrans.Commit();
                conn.Close();
            }
        }



        private string GetSelectParametersMD5()
        {
            // With no parameters the digest is empty, so GetSQLMD5 hashes just the SQL text and a
            // trailing space.
            if (parameters != null && parameters.Count > 0)
            {
                return parameters.ObjectToMD5();
            }
            return string.Empty;
        }

        protected string GetSQLMD5(string sql)
        {
            // The parameter digest is appended before hashing, so the same SQL text with different
            // select values yields a different key.
            string keyMD5 = GetSelectParametersMD5();
            return Strings.MD5(sql + " " + keyMD5);
        }
        /// <summary>
        /// 执行SQL返回标量类型数据
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        protected int SelectScalr(string sql, SqlParameter[] parameters)
        {
            try
            {
                // Runs on a new connection from sqlServerProvider, outside any stored transaction.
                object result = QWPlatform.SQLServerDataAccess.Provider.SqlServerHelper.ExecuteScalar(sqlServerProvider.DBConnectionString, CommandType.Text, sql, parameters);
                // No rows gives null and a SQL NULL gives DBNull, and both become 0. Otherwise
                // Convert.ToInt32 applies, so 2.6 comes back as 3. A non-numeric or out-of-range
                // value throws and is wrapped below like any other failure.
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToInt32(result);
                }
                else
                    return 0;
            }
            catch (Exception e)
            {
                // The wrapper carries the SQL text for diagnosis.
                throw new SystemLibrary.DataAccessException("执行查询数据异常", sql, e);
            }
            finally
            {
                Dispose();
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
        }
    }
}
