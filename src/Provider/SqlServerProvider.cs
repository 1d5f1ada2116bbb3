/*
 * Holds the SQL Server connection string for the builders and reports the namespaces that hold the
 * builder and transaction classes. The property refuses an empty value both ways: setting one, or
 * reading before a value is set, logs an error and throws.
 */
using System;
using System.Data.SqlClient;
using QWPlatform.DataIntface.Database;
using QWPlatform.DataIntface;
using QWPlatform.SystemLibrary;
using QWPlatform.SQLServerDataAccess.Provider;
using QWPlatform.SystemLibrary.LogManager;
using QWPlatform.SystemLibrary.Utils;
namespace QWPlatform.SQLServerDataAccess.Provider
{
    public class SqlServerProvider : IDataProvider
    {
        private string _connstr = string.Empty;

        public string DBConnectionString
        {
            get
            {

                if (!string.IsNullOrEmpty(_connstr))
                {
                    return _connstr;
                }
                else
                {
                    Logger.Instance.Error("数据库连接字符串为空,请在根目录Database文件配置source.config文件");
                    throw new Exception("数据库连接字符串为空,请在根目录Database文件配置source.config文件");
                }

            }
            set
            {

                if (!string.IsNullOrEmpty(value))
                {
                    _connstr = value;
                }
                else
                {
                    Logger.Instance.Error("数据库连接字符串为空,请在根目录Database文件配置source.config文件");
                    throw new Exception("数据库连接字符串为空,请在根目录Database文件配置source.config文件");
                }
            }


        }

        public void DatabaseConnection(string connStr)
        {
            // Unlike the setter, this stores any value, including an empty one, which the getter
            // then rejects.
            _connstr = connStr;
        }

        /// <summary>
        /// 指定存储层数据层的命名空间
        /// </summary>
        public string GetDALAssemblyNameSpace()
        {
            // Returns a fixed string naming the namespace of DeleteBuilder and InsertBuilder.
            return "QWPlatform.SQLServerDataAccess.Builders";
        }

        /// <summary>
        /// 指定事务交互层的命名空间
        /// </summary>
        /// <returns></returns>
        public string GetDALAssemblyNameTransSpace()
        {
            return "QWPlatform.SQLServerDataAccess.Database";
        }
    }
}
