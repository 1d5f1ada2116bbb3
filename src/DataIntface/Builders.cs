/*
 * Declares the builder contracts that the platform creates by class name through the provider:
 * insert, update, delete, select, raw SQL and database metadata. The statement builders are
 * fluent, with each setter returning the same interface so that calls chain until a terminal
 * Execute, Select, Exists or DataReader call. Each builder is IDisposable, and the Execute
 * overloads that take an ITransaction join a transaction that has already begun.
 */
using System;
using System.Collections.Generic;
using System.Data;
using QWPlatform.DataIntface.Database;

namespace QWPlatform.DataIntface.Builders
{
    /// <summary>
    /// Used as Insert(table), then one Column(name, value) for each column, then Execute, as in the
    /// example's inserts.
    /// </summary>
    public interface IInsertBuilder : IDisposable
    {
        IInsertBuilder Insert(string table);
        IInsertBuilder Column(string column, object val);
        int Execute();
        /// <summary>
        /// Joins trans, which BeginTrans must already have started; the example commits two inserts
        /// together this way.
        /// </summary>
        int Execute(ITransaction trans);
        int BulkToDB(DataTable dt, string targetTable);
    }

    public interface IUpdateBuilder : IDisposable
    {
        IUpdateBuilder Update(string table);
        IUpdateBuilder Column(string column, object val);
        IUpdateBuilder Where(string column, object val);
        int Execute();
        int Execute(ITransaction trans);
    }

    public interface IDeleteBulider : IDisposable
    {
        IDeleteBulider Delete(string table);
        IDeleteBulider Where(string key, object val);
        int Execute();
        int Execute(ITransaction trans);
    }

    /// <summary>
    /// Select returns the result as a DataTable, while the example uses Select&lt;T&gt; to read a
    /// count(1) as a long.
    /// </summary>
    public interface ISelectBuilder : IDisposable
    {
        ISelectBuilder From(string table);
        ISelectBuilder Columns(string columnName);
        ISelectBuilder Columns(params string[] columnNames);
        ISelectBuilder Where(string column);
        ISelectBuilder Where(string column, object val);
        ISelectBuilder OrWhere(string column, object val);
        ISelectBuilder OrWhere(string column);
        ISelectBuilder Parameters(string pName, object val);
        ISelectBuilder GroupBy(string column);
        ISelectBuilder OrderBy(string column);
        ISelectBuilder Paging(int startPage, int pageSize);
        ISelectBuilder PagingColumnName(string colName);
        DataTable Select();
        DataTable Select(out int total);
        DataTable Select(bool useCache, int hourTime);
        T Select<T>();
        bool Exists();
        IDataReader DataReader();
    }

    public interface ISqlBuilder : IDisposable
    {
        ISqlBuilder SqlText(string sql);
        ISqlBuilder Parameters(string pName, object value);
        ISqlBuilder Parameters(IDataParameter para);
        ISqlBuilder Parameters(IDataParameter[] paras);
        ISqlBuilder Paging(int startPage, int pageSize);
        ISqlBuilder PagingColumnName(string colName);
        DataTable Select();
        DataTable Select(out int total);
        DataTable Select(bool useCache, int hourTime);
        T Select<T>();
        bool Exists();
        int Execute();
        int Execute(ITransaction trans);
        IDataReader DataReader();
        ISqlBuilder OracleOptimizer(string text);
    }

    /// <summary>
    /// Unlike the other builders this one is not fluent: it exposes database-wide queries and
    /// GetDateTime, which the example prints as the database time.
    /// </summary>
    public interface IDataBaseBuilder : IDisposable
    {
        DateTime GetDateTime { get; }
        bool OpenDataBase();
        event OnTableChangeEventHandler OnTableChangeEvent;
        bool RegisterDependencyTable(string tabName);
        bool UnRegisterDependencyTable(string tabName);
        DataTable GetALLTables();
        DataTable GetAllViews();
        DataTable GetAllProcs();
        DataTable GetPackages();
        DataTable GetColumnByTabName(string tabName);
        IDataParameter CreateParameter();
        IDataParameter CreateParameter(string name, object value);
        IDataParameter[] GetProcedureParameter(string spName);
        List<string> GetAllProcsIncodePackage();
    }
}
