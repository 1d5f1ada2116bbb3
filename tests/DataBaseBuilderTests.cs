using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using QWPlatform.DataIntface.Builders;
using QWPlatform.SQLServerDataAccess.Builders;
using QWPlatform.SQLServerDataAccess.Provider;
using Xunit;

namespace QWPlatform.SQLServerDataAccess.Tests;

public class DataBaseBuilderTests
{
    static readonly string Cs = StandIn.ConnectionString;

    [Fact]
    public void OpenDataBase_and_GetDateTime_reach_the_server()
    {
        IDataBaseBuilder database = new DataBaseBuilder(Cs);
        Assert.True(database.OpenDataBase());
        DateTime server = new SqlBuilder(Cs).SqlText("select getdate()").Select<DateTime>();
        // The builder's clock and the result of select getdate() may differ by at most five
        // seconds either way.
        Assert.InRange((database.GetDateTime - server).TotalSeconds, -5, 5);

        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        // Binding port 0 and stopping the listener leaves a loopback port with nothing listening,
        // so OpenDataBase on it is expected to return false rather than throw.
        free.Stop();
        Assert.False(new DataBaseBuilder("Server=127.0.0.1," + port + ";User Id=sa;Password=x;Connect Timeout=3").OpenDataBase());
    }

    [Fact]
    public void SqlServerHelper_runs_on_the_callers_open_connection()
    {
        string table = StandIn.NewTable("id int");
        using var connection = new SqlConnection(Cs);
        connection.Open();
        Assert.Equal(1, SqlServerHelper.ExecuteNonQuery(connection, CommandType.Text, "insert into " + table + " values (@id)", new SqlParameter("@id", 5)));
        Assert.Equal(ConnectionState.Open, connection.State);
        Assert.Equal(5, SqlServerHelper.ExecuteScalar(connection, CommandType.Text, "select id from " + table));
    }

    [Fact]
    public void GetCachedParameters_gives_copies_of_what_was_cached()
    {
        SqlServerHelper.CacheParameters("key", new SqlParameter("@a", 1), new SqlParameter("@b", "x"));
        SqlParameter[] first = SqlServerHelper.GetCachedParameters("key"), second = SqlServerHelper.GetCachedParameters("key");
        Assert.Equal(new[] { "@a", "@b" }, first.Select(p => p.ParameterName));
        Assert.Equal(new object[] { 1, "x" }, second.Select(p => p.Value));
        // Names are checked on the first copy and values on the second, and distinct objects at
        // index 0 show that each call returns its own copies; an unknown key gives null.
        Assert.NotSame(first[0], second[0]);
        Assert.Null(SqlServerHelper.GetCachedParameters("unknown"));
    }
}
