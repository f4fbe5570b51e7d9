using System;
using System.IO;
using SqlServerStandIn;

namespace Tests
{
    // The SQL Server stand-in with its data file, started in the test process on a free port.
    public sealed class StandIn
    {
        public StandIn()
        {
            Db = Database.Load(Path.Combine(AppContext.BaseDirectory, "data.json"));
            ConnectionString = $"Server=127.0.0.1,{new TdsServer(Db, 0).Port};User ID=any;Password=any;Encrypt=false";
        }

        public Database Db { get; }
        public string ConnectionString { get; }
    }
}
