using QWPlatform.SQLServerDataAccess.Builders;
using QWPlatform.SQLServerDataAccess.Database;
using Xunit;

namespace QWPlatform.SQLServerDataAccess.Tests;

/// <summary>InsertBuilder, UpdateBuilder and DeleteBuilder, plain and inside a Transaction.</summary>
public class BuilderTests
{
    static readonly string Cs = StandIn.ConnectionString;

    /// <summary>A pool of one: a transaction that keeps its connection makes the next one time out.</summary>
    static readonly string OneConnection = Cs + "Max Pool Size=1;Connect Timeout=3;Application Name=transactions;";

    /// <summary>
    /// Id and name are joined with no separator, so id 10 with name a reads as "10a".
    /// </summary>
    static string Names(string table) =>
        string.Join(",", new SqlBuilder(Cs).SqlText("select id, name from " + table + " order by id").Select()
            .Rows.Cast<System.Data.DataRow>().Select(r => r["id"] + r["name"].ToString()));

    static string TwoRows()
    {
        string table = StandIn.NewTable("id int, name varchar(20)");
        new InsertBuilder(Cs).Insert(table).Column("id", 1).Column("name", "a").Execute();
        new InsertBuilder(Cs).Insert(table).Column("id", 2).Column("name", "b").Execute();
        return table;
    }

    [Fact]
    public void Insert_update_and_delete_change_the_rows()
    {
        string table = TwoRows();
        Assert.Equal(1, new UpdateBuilder(Cs).Update(table).Column("name", "z").Where("id", 2).Execute());
        Assert.Equal("1a,2z", Names(table));
        // A condition on a column that is also SET: "id=@id_1".
        Assert.Equal(1, new UpdateBuilder(Cs).Update(table).Column("id", 10).Where("id", 1).Execute());
        Assert.Equal(1, new DeleteBuilder(Cs).Delete(table).Where("id", 2).Execute());
        // Row 1's id became 10 and row 2 was deleted, leaving only "10a".
        Assert.Equal("10a", Names(table));
    }

    [Fact]
    public void Insert_update_and_delete_join_a_transaction()
    {
        string table = TwoRows();
        var trans = new Transaction(Cs).BeginTrans();
        Assert.Equal(1, new InsertBuilder(Cs).Insert(table).Column("id", 3).Column("name", "c").Execute(trans));
        Assert.Equal(1, new UpdateBuilder(Cs).Update(table).Column("name", "y").Where("id", 1).Execute(trans));
        Assert.Equal(1, new DeleteBuilder(Cs).Delete(table).Where("id", 2).Execute(trans));
        Assert.Equal(1, new SqlBuilder(Cs).SqlText("update " + table + " set name=@name where id=@id").Parameters("name", "x").Parameters("id", 3).Execute(trans));
        trans.CommitTrans();
        // Row 1 renamed y, row 2 deleted, and row 3 inserted as c then renamed x by the raw
        // SqlBuilder statement, giving "1y,3x" once committed.
        Assert.Equal("1y,3x", Names(table));
    }

    [Fact]
    public void Rollback_or_Dispose_drops_the_rows_and_a_save_point_keeps_what_came_before_it()
    {
        string table = TwoRows();
        var trans = new Transaction(OneConnection).BeginTrans();
        new InsertBuilder(Cs).Insert(table).Column("id", 3).Column("name", "c").Execute(trans);
        trans.Rollback();
        Assert.Equal("1a,2b", Names(table));

        trans = new Transaction(OneConnection).BeginTrans();
        new InsertBuilder(Cs).Insert(table).Column("id", 3).Column("name", "c").Execute(trans);
        trans.SavePoint("p1");
        new DeleteBuilder(Cs).Delete(table).Where("id", 1).Execute(trans);
        // Rolling back to p1 undoes only the delete of row 1; the insert of row 3 made before the
        // save point stays and is committed.
        trans.Rollback("p1");
        trans.CommitTrans();
        Assert.Equal("1a,2b,3c", Names(table));

        // Disposed before commit or rollback: the insert is rolled back.
        using (var pending = new Transaction(OneConnection))
        {
            new InsertBuilder(Cs).Insert(table).Column("id", 4).Column("name", "d").Execute(pending.BeginTrans());
        }
        Assert.Equal("1a,2b,3c", Names(table));
        // One more begin and rollback on the one-connection pool would wait out the three-second
        // connect timeout if the disposed transaction still held the connection.
        new Transaction(OneConnection).BeginTrans().Rollback();
    }
}
