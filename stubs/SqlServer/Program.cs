// SQL Server stand-in, not SQL Server: a small server on 127.0.0.1 that speaks enough of TDS 7.4 for the
// real System.Data.SqlClient to run this library's statements and procedures over in-memory tables loaded
// from data.json. It prints one line per call. Usage: dotnet run --project stubs/SqlServer -- PORT
using SqlServerStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 14330;
var server = new TdsServer(Database.Load(Path.Combine(AppContext.BaseDirectory, "data.json")), port);
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{server.Port}; connection string: Server=127.0.0.1,{server.Port};User ID=any;Password=any;Encrypt=false");
Thread.Sleep(Timeout.Infinite);
