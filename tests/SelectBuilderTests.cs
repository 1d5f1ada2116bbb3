/*
 * Tests SelectBuilder clause by clause on tables from SevenRows, with codes 1 to 7 where odd codes
 * are in group x and even ones in y, checking the rows and totals each composed query returns. One
 * test reuses a single builder for three queries to show that a clause from one Select is not
 * carried into the next. The last checks that adding a Where fragment equal to a selected column
 * throws DataColumnException before any Select.
 */
using System.Data;
using QWPlatform.DataIntface.Builders;
using QWPlatform.SQLServerDataAccess.Builders;
using QWPlatform.SystemLibrary;
using Xunit;

namespace QWPlatform.SQLServerDataAccess.Tests;

public class SelectBuilderTests
{
    static readonly string Cs = StandIn.ConnectionString;

    /// <summary>Seven rows: code 1..7, grp "x" for odd codes and "y" for even ones.</summary>
    static string SevenRows()
    {
        string table = StandIn.NewTable("code int, grp varchar(5)");
        new SqlBuilder(Cs).SqlText("insert into " + table + " select g, case when g % 2 = 1 then @odd else @even end from generate_series(1, 7) g")
            .Parameters("odd", "x").Parameters("even", "y").Execute();
        return table;
    }

    static object[] Column(DataTable dt, string name) => dt.Rows.Cast<DataRow>().Select(r => r[name]).ToArray();

    [Fact]
    public void Where_OrWhere_GroupBy_and_OrderBy_build_one_query()
    {
        string table = SevenRows();
        ISelectBuilder select = new SelectBuilder(Cs);
        DataTable dt = select.Columns("code").From(table).Where("grp", "x").OrWhere("code", 2).OrderBy("code").Select();
        // grp x gives 1, 3, 5 and 7 and OrWhere adds 2, so the two conditions are joined by or;
        // ordered by code this is 1, 2, 3, 5, 7.
        Assert.Equal(new object[] { 1, 2, 3, 5, 7 }, Column(dt, "code"));

        dt = new SelectBuilder(Cs).Columns("grp", "count(1) as n").From(table).Where("code<@max").Parameters("max", 6).GroupBy("grp").OrderBy("grp").Select();
        Assert.Equal(new object[] { "x", "y" }, Column(dt, "grp"));
        // Codes below 6 are 1 to 5: three odd ones in x and two even ones in y, and count arrives
        // as a long.
        Assert.Equal(new object[] { 3L, 2L }, Column(dt, "n"));
    }

    [Fact]
    public void Paging_on_a_column_not_named_ID_gives_the_page_and_the_total()
    {
        string table = SevenRows();
        DataTable dt = new SelectBuilder(Cs).Columns("code", "grp").From(table).Paging(2, 3).PagingColumnName("code").Select(out int total);
        Assert.Equal(7, total);
        // Page 2 of size 3 is the fourth to sixth rows by code, while total still counts all
        // seven.
        Assert.Equal(new object[] { 4, 5, 6 }, Column(dt, "code"));
    }

    [Fact]
    public void Select_of_T_Exists_and_DataReader_read_the_rows()
    {
        string table = SevenRows();
        Assert.Equal(4L, new SelectBuilder(Cs).Columns("count(1)").From(table).Where("grp", "x").Select<long>());
        Assert.True(new SelectBuilder(Cs).Columns("code").From(table).Where("code", 7).Exists());
        Assert.False(new SelectBuilder(Cs).Columns("code").From(table).Where("code", 8).Exists());
        var codes = new List<int>();
        using (IDataReader reader = new SelectBuilder(Cs).Columns("code").From(table).Where("code<=@max").Parameters("max", 2).OrderBy("code").DataReader())
            while (reader.Read()) codes.Add(reader.GetInt32(0));
        Assert.Equal(new[] { 1, 2 }, codes);
    }

    [Fact]
    public void One_builder_serves_two_different_queries_in_a_row()
    {
        string first = SevenRows(), second = SevenRows();
        new SqlBuilder(Cs).SqlText("delete from " + second + " where code > @code").Parameters("code", 2).Execute();
        var select = new SelectBuilder(Cs);
        Assert.Equal(new object[] { 5 }, Column(select.Columns("code").From(first).Where("code", 5).Select(), "code"));
        // After the delete, second keeps only codes 1 and 2, and the earlier Where on code 5 does
        // not narrow this query.
        Assert.Equal(new object[] { 1, 2 }, Column(select.Columns("code").From(second).OrderBy("code").Select(), "code"));
        Assert.Equal(new object[] { 2 }, Column(select.Columns("code").From(second).Where("code", 2).Select(), "code"));
    }

    [Fact]
    public void A_where_fragment_equal_to_a_selected_column_is_refused()
    {
        Assert.Throws<DataColumnException>(() => new SelectBuilder(Cs).Columns("code").From("t").Where("code"));
    }
}
