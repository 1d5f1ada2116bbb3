// Stand-in for SQL Server: listens on 127.0.0.1, speaks TDS to SqlClient and hands each statement
// to PostgreSQL through Npgsql. It accepts any login; the login's database is PostgreSQL's database.
using System.Net;
using System.Net.Sockets;
using Npgsql;

namespace SqlServerStandIn;

public sealed class StandInServer : IDisposable
{
    /// <summary>Where PostgreSQL is reached unless STANDIN_POSTGRES says otherwise.</summary>
    public const string DefaultPostgres = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=qwplatform";

    readonly CancellationTokenSource stopping = new CancellationTokenSource();
    TcpListener listener;

    public StandInServer(string postgres = null)
    {
        Postgres = postgres ?? Environment.GetEnvironmentVariable("STANDIN_POSTGRES") ?? DefaultPostgres;
    }

    /// <summary>The Npgsql connection string; a login's database replaces its Database.</summary>
    public string Postgres { get; }

    internal Broker Broker { get; } = new Broker();
    internal CancellationToken Stopping => stopping.Token;
    internal bool Log { get; } = Environment.GetEnvironmentVariable("STANDIN_LOG") == "1";

    /// <summary>Creates the database and getdate() where missing, then listens; port 0 takes a free one.</summary>
    public int Start(int port)
    {
        var settings = new NpgsqlConnectionStringBuilder(Postgres);
        string database = settings.Database;
        settings.Database = "postgres";
        using (var admin = new NpgsqlConnection(settings.ConnectionString))
        {
            admin.Open();
            using var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", admin);
            exists.Parameters.AddWithValue("name", database);
            if (exists.ExecuteScalar() == null)
            {
                using var create = new NpgsqlCommand("CREATE DATABASE \"" + database.Replace("\"", "\"\"") + "\"", admin);
                create.ExecuteNonQuery();
            }
        }
        using (var db = new NpgsqlConnection(Postgres))
        {
            db.Open();
            using var getdate = new NpgsqlCommand("CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp LANGUAGE sql AS 'SELECT clock_timestamp()::timestamp'", db);
            getdate.ExecuteNonQuery();
        }

        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    void Accept()
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (SocketException) { return; }
            catch (ObjectDisposedException) { return; }
            new Thread(() => new TdsSession(this, client).Run()) { IsBackground = true }.Start();
        }
    }

    public void Dispose()
    {
        stopping.Cancel();
        listener?.Stop();
    }
}
