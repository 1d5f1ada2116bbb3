using System.Data.SqlClient;
using QWPlatform.SQLServerDataAccess.Builders;
using QWPlatform.SystemLibrary;
using Xunit;

namespace QWPlatform.SQLServerDataAccess.Tests;

public class SqlBuilderTests
{
    static readonly string Cs = StandIn.ConnectionString;

    static string SevenRows()
    {
        string table = StandIn.NewTable("id int, name varchar(20)");
        new SqlBuilder(Cs).SqlText("insert into " + table + " select g, chr(96 + g) from generate_series(1, @count) g").Parameters("count", 7).Execute();
        return table;
    }

    [Fact]
    public void Execute_runs_ddl_and_dml_and_counts_rows()
    {
        string table = StandIn.NewTable("id int, name varchar(20)");
        // @id + 1 makes a second row from the same parameters, so one statement inserts ids 1 and
        // 2 and reports 2 rows.
        Assert.Equal(2, new SqlBuilder(Cs).SqlText("insert into " + table + " values (@id,@name),(@id + 1,@name)").Parameters("id", 1).Parameters("name", "a").Execute());
        Assert.Equal(1, new SqlBuilder(Cs).SqlText("update " + table + " set name=@name where id=@id").Parameters("name", "z").Parameters("id", 2).Execute());
        Assert.Equal("z", new SqlBuilder(Cs).SqlText("select name from " + table + " where id=@id").Parameters("id", 2).Select<string>());
    }

    [Fact]
    public void Select_takes_parameters_by_name_and_from_CreateParameter()
    {
        string table = SevenRows();
        var name = new DataBaseBuilder(Cs).CreateParameter("name", "c");
        var dt = new SqlBuilder(Cs).SqlText("select id from " + table + " where id>@id and name=@name").Parameters("id", 1).Parameters(name).Select();
        // Of ids above 1, only id 3 has name c.
        Assert.Equal(new object[] { 3 }, dt.Rows.Cast<System.Data.DataRow>().Select(r => r["id"]).ToArray());
    }

    [Fact]
    public void Paged_select_returns_the_page_and_the_total()
    {
        string table = SevenRows();
        var dt = new SqlBuilder(Cs).SqlText("select id, name from " + table).Paging(2, 3).PagingColumnName("id").Select(out int total);
        Assert.Equal(7, total);
        // Page 2 of size 3 is ids 4 to 6, and total still counts all seven rows.
        Assert.Equal(new object[] { 4, 5, 6 }, dt.Rows.Cast<System.Data.DataRow>().Select(r => r["id"]).ToArray());
    }

    [Fact]
    public void Select_of_T_Exists_and_DataReader_read_the_rows()
    {
        string table = SevenRows();
        // count(*) arrives as a 64-bit integer, so it is read with Select<long>; seven rows give
        // 7.
        Assert.Equal(7L, new SqlBuilder(Cs).SqlText("select count(*) from " + table).Select<long>());
        Assert.True(new SqlBuilder(Cs).SqlText("select 1 from " + table + " where id=@id").Parameters("id", 7).Exists());
        // A pool of one: a reader left open after no row would make the second call time out.
        var onePooled = new SqlBuilder(Cs + "Max Pool Size=1;Connect Timeout=3;Application Name=exists;");
        Assert.False(onePooled.SqlText("select 1 from " + table + " where id=@id").Parameters("id", 8).Exists());
        Assert.False(onePooled.SqlText("select 1 from " + table + " where id=@id").Parameters("id", 9).Exists());
        var names = new List<string>();
        var builder = new SqlBuilder(Cs);
        using (var reader = builder.SqlText("select name from " + table + " where id<=@id order by id").Parameters("id", 3).DataReader())
            while (reader.Read()) names.Add(reader.GetString(0));
        Assert.Equal(new[] { "a", "b", "c" }, names);
        // The builder starts afresh after DataReader, so the new value of @id is taken.
        Assert.Equal("e", builder.SqlText("select name from " + table + " where id=@id").Parameters("id", 5).Select<string>());
    }

    [Fact]
    public void A_failing_statement_is_a_DataAccessException_with_the_SqlException_inside()
    {
        var e = Assert.Throws<DataAccessException>(() => new SqlBuilder(Cs).SqlText("select * from no_such_table").Select());
        // The failure reaches the caller as a DataAccessException whose InnerException is the
        // SqlException carrying the server's message, which names the missing table.
        Assert.Contains("no_such_table", Assert.IsType<SqlException>(e.InnerException).Message);
        var insert = Assert.Throws<DataAccessException>(() => new InsertBuilder(Cs).Insert("no_such_table").Column("id", 1).Execute());
        // InsertBuilder wraps a failing statement in the same way.
        Assert.IsType<SqlException>(insert.InnerException);
    }
}
