using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using SqlServerStandIn;
using 小程序客服助手.DAL;
using 小程序客服助手.DAL.Model;
using 小程序客服助手.DAL.Realization;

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

    /// <summary>Registers a member with password "pwd" on machine MACID; returns its MID.</summary>
    public static int NewMember(string MACID)
    {
        new MemberDAL().InsertUser(new MemberInfo { MName = NewName(), MPWD = "pwd", MQQ = "10001", MTel = "13800000000", MFormType = 1, MACID = MACID, MIP = "127.0.0.1" }, out int mid);
        return mid;
    }

    public static object Scalar(string sql, params SqlParameter[] parameters) =>
        SqlHelper.ExecuteScalar(SqlHelper.ConnectionString, CommandType.Text, sql, parameters);
}
