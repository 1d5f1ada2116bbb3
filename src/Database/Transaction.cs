using System;
using System.Data.SqlClient;
using System.Data;
using QWPlatform.DataIntface;
using QWPlatform.SQLServerDataAccess.Provider;
namespace QWPlatform.SQLServerDataAccess.Database
{
    /// <summary>
    /// sqlserver数据库用于单个sql事务处理实现类
    /// </summary>
    public class Transaction : IDisposable, ITransaction
    {

        private SqlTransaction trans;
        private string _conStr;

        /// <summary>
        /// 构建一个临时事务
        /// </summary>
        public Transaction()
        {

        }

        /// <summary>
        /// 构建一个事务类型，指定数据库连接
        /// </summary>
        /// <param name="ConStr"></param>
        public Transaction(string ConStr)
        {
            _conStr = ConStr;
        }

        string transID = string.Empty;
        string pointName = string.Empty;
        /// <summary>
        /// 事务初始化方法
        /// </summary>
        /// <returns></returns>
        public ITransaction BeginTrans()
        {
            // Calling BeginTrans twice reuses the first transaction and keeps the same TransID.
            if (trans == null)
            {
                transID = Guid.NewGuid().ToString();
                trans = SqlServerHelper.CreateTransaction(_conStr);
            }
            return this;
        }

        public void CommitTrans()
        {
            if (trans != null)
            {
                // The connection was created by CreateTransaction and is owned here, so it is
                // closed after commit; trans.Connection is null once the transaction completes.
                SqlConnection conn = trans.Connection;
                trans.Commit();
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        public void Rollback()
        {
            if (trans != null)
            {
                // As in CommitTrans, the owned connection is closed once the transaction completes.
                SqlConnection conn = trans.Connection;
                trans.Rollback();
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        public void Rollback(string pointName)
        {
            if (trans != null)
            {
                trans.Rollback(pointName);
            }
        }

        public void SavePoint(string pointName)
        {
            // The point name is stored even when no transaction exists, in which case nothing is
            // saved on the server.
            this.pointName = pointName;
            if (trans != null)
            {
                trans.Save(pointName);
            }
        }
        /// <summary>
        /// 获取事务句柄对象
        /// </summary>
        public IDbTransaction TransObject
        {
            get { return trans; }
        }

        public void Dispose()
        {
            if (trans != null)
            {
                // Disposing before commit or rollback rolls the pending work back and closes the
                // connection.
                if (trans.Connection != null && trans.Connection.State == ConnectionState.Open)
                {
                    this.Rollback();
                }
                trans.Dispose();
            }
        }

        public string TransID
        {
            get { return transID; }
        }

        public string PointName
        {
            get { return pointName; }
        }
    }
}
