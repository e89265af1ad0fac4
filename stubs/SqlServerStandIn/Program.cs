// Stand-in for SQL Server: `dotnet run --project stubs/SqlServerStandIn -- [port]` serves the sample
// database on 127.0.0.1 (port 14330 unless given) until stopped.
using SqlServerStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
using var server = new StandInServer(port);
Console.WriteLine($"SQL Server stand-in ready on 127.0.0.1,{server.Port} ({server.ConnectionString()})");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
