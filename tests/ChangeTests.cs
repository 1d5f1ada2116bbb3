/*
 * Tests InsertBuilder.BulkToDB with a three-row DataTable that holds a null name and decimals of
 * scales 1, 2 and 0, and the table-change events of DataBaseBuilder, which the test waits for
 * through a ManualResetEventSlim set by the OnTableChangeEvent handler.
 */
using System.Data;
using QWPlatform.DataIntface.Builders;
using QWPlatform.SQLServerDataAccess.Builders;
using Xunit;

namespace QWPlatform.SQLServerDataAccess.Tests;

/// <summary>Bulk copy and table-change notifications.</summary>
public class ChangeTests
{
    static readonly string Cs = StandIn.ConnectionString;

    [Fact]
    public void BulkToDB_copies_every_row_of_the_DataTable()
    {
        string table = StandIn.NewTable("id int, name varchar(20), price numeric(10,2)");
        var dt = new DataTable();
        dt.Columns.Add("id", typeof(int));
        dt.Columns.Add("name", typeof(string));
        dt.Columns.Add("price", typeof(decimal));
        dt.Rows.Add(1, "a", 1.5m);
        dt.Rows.Add(2, "b", 2.25m);
        dt.Rows.Add(3, DBNull.Value, 3m);
        Assert.Equal(3, new InsertBuilder(Cs).BulkToDB(dt, table));
        DataTable rows = new SqlBuilder(Cs).SqlText("select id, name, price from " + table + " order by id").Select();
        // The numeric(10,2) column reads back as decimals equal to 1.5, 2.25 and 3 and the null
        // name as DBNull.Value, flattened row by row in id order.
        Assert.Equal(new object[] { 1, "a", 1.5m, 2, "b", 2.25m, 3, DBNull.Value, 3m }, rows.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray).ToArray());
    }

    [Fact]
    public void A_registered_table_raises_OnTableChangeEvent_when_a_row_is_inserted()
    {
        string table = StandIn.NewTable("id int");
        IDataBaseBuilder database = new DataBaseBuilder(Cs);
        var changed = new ManualResetEventSlim();
        database.OnTableChangeEvent += (sender, e) => changed.Set();
        Assert.True(database.RegisterDependencyTable(table));
        // Registering a table already registered, or an empty name, returns false.
        Assert.False(database.RegisterDependencyTable(table));
        Assert.False(database.RegisterDependencyTable(""));

        new InsertBuilder(Cs).Insert(table).Column("id", 1).Execute();
        // The wait is bounded at ten seconds, so a missing notification fails the test instead of
        // hanging it.
        Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
        // The dependency fires once; registering the table again watches the next change.
        changed.Reset();
        Assert.True(database.RegisterDependencyTable(table));
        new InsertBuilder(Cs).Insert(table).Column("id", 2).Execute();
        Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
        Assert.True(database.UnRegisterDependencyTable(table));
        Assert.False(database.UnRegisterDependencyTable(table));
    }
}
