// Stand-in for SQL Server (not SQL Server): serves the project's schema over TDS on 127.0.0.1.
// Usage: dotnet run --project stubs/SqlServer -- PORT SCHEMA.sql [DATABASE-FILE]
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new TdsServer(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : ":memory:");
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
