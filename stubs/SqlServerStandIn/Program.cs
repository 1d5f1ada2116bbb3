// Stand-in for SQL Server: starts the TDS stand-in on 127.0.0.1, port from the first argument
// (1433 by default), over the PostgreSQL that STANDIN_POSTGRES names.
using SqlServerStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
using var server = new StandInServer();
server.Start(port);
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port + " over " + new Npgsql.NpgsqlConnectionStringBuilder(server.Postgres).Host);
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
