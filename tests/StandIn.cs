using QWPlatform.SQLServerDataAccess.Builders;
using SqlServerStandIn;

namespace QWPlatform.SQLServerDataAccess.Tests;

/// <summary>One SQL Server stand-in for the whole test run, on a free loopback port.</summary>
static class StandIn
{
    static readonly Lazy<string> connectionString = new Lazy<string>(() =>
    {
        var server = new StandInServer();
        int port = server.Start(0);
        return "Server=127.0.0.1," + port + ";Database=qwplatform;User Id=sa;Password=stand-in;";
    });

    public static string ConnectionString => connectionString.Value;

    /// <summary>Creates a table of its own for one test.</summary>
    public static string NewTable(string columns)
    {
        string name = "t_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        new SqlBuilder(ConnectionString).SqlText("create table " + name + " (" + columns + ")").Execute();
        return name;
    }
}
