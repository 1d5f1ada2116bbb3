/*
 * Tests DataBaseBuilder's schema listings on a fresh table plus a view and a procedure named after
 * it, reading names out of the returned DataTables by column index through Names.
 */
using System.Data;
using QWPlatform.DataIntface.Builders;
using QWPlatform.SQLServerDataAccess.Builders;
using Xunit;

namespace QWPlatform.SQLServerDataAccess.Tests;

public class SchemaTests
{
    static readonly string Cs = StandIn.ConnectionString;

    static IEnumerable<string> Names(DataTable dt, int column) => dt.Rows.Cast<DataRow>().Select(r => r[column].ToString());

    [Fact]
    public void Tables_views_procedures_columns_and_parameters_are_listed()
    {
        string table = StandIn.NewTable("id int, name varchar(20)");
        // The stand-in's PostgreSQL takes its own dialect for the view and the procedure.
        new SqlBuilder(Cs).SqlText("create view v_" + table + " as select id from " + table).Execute();
        new SqlBuilder(Cs).SqlText("create procedure p_" + table + "(a int, inout b int) language plpgsql as 'begin b := a; end'").Execute();
        IDataBaseBuilder database = new DataBaseBuilder(Cs);

        // Table, view and procedure names are taken from column 1 of their listings, column names
        // from column 0.
        Assert.Contains(table, Names(database.GetALLTables(), 1));
        Assert.Contains("v_" + table, Names(database.GetAllViews(), 1));
        Assert.Contains("p_" + table, Names(database.GetAllProcs(), 1));
        Assert.Equal(new[] { "id", "name" }, Names(database.GetColumnByTabName(table), 0));
        // An unknown table gives an empty table of columns rather than an error.
        Assert.Empty(database.GetColumnByTabName("no_such_table").Rows);

        IDataParameter[] parameters = database.GetProcedureParameter("p_" + table);
        Assert.Equal(new[] { "a", "b" }, parameters.Select(p => p.ParameterName));
        // The procedure's a int and inout b give an Input parameter a and an InputOutput parameter
        // b, in declaration order.
        Assert.Equal(new[] { ParameterDirection.Input, ParameterDirection.InputOutput }, parameters.Select(p => p.Direction));
    }
}
