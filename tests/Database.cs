using System;
using System.IO;
using SqlServerStandIn;
using 小程序客服助手.DAL;

/// <summary>
/// Starts the SQL Server stand-in once, in memory, on a free port, and points SqlHelper at it.
/// </summary>
public static class Database
{
    static readonly object gate = new object();
    static TdsServer server;

    public static void Start()
    {
        lock (gate)
        {
            if (server != null)
                return;
            server = new TdsServer(0, Path.Combine(AppContext.BaseDirectory, "schema.sql"), ":memory:");
            SqlHelper.ConnectionString = "Data Source=127.0.0.1," + server.Port + ";User ID=test;Password=test;Encrypt=false";
        }
    }

    public static string NewName() => Guid.NewGuid().ToString("N").Substring(0, 12);
}
