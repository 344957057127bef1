// A stand-in for SQL Server: serves the TDS protocol on 127.0.0.1 and runs what it gets on SQLite.
// Usage: SqlServerStandIn <port> [data folder]
using SqlServerStandIn;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: SqlServerStandIn <port> [data folder]");
    return 2;
}

using var server = new TdsServer(args.Length > 1 ? args[1] : null);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Start(port)}, data in {server.DataFolder}");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
