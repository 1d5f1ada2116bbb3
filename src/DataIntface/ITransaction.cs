using System.Data;

namespace QWPlatform.DataIntface
{
    /// <summary>
    /// A database transaction that the builders' Execute(ITransaction) joins through TransObject.
    /// </summary>
    public interface ITransaction
    {
        ITransaction BeginTrans();
        void CommitTrans();
        void Rollback();
        void Rollback(string pointName);
        void SavePoint(string pointName);
        IDbTransaction TransObject { get; }
        string TransID { get; }
        string PointName { get; }
    }
}
