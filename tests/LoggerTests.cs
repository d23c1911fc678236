using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

public class LoggerTests
{
    static string HourFile(string logType) =>
        AppDomain.CurrentDomain.BaseDirectory + "Log\\" + logType + "\\" + DateTime.Now.ToString("yyMMdd") + "\\" + DateTime.Now.Hour + "log.txt";

    /// <summary>Waits up to five seconds for the text to land in this hour's file of the log type.</summary>
    public static bool Logged(string logType, string text)
    {
        for (int i = 0; i < 100; i++, Thread.Sleep(50))
            if (File.Exists(HourFile(logType)) && File.ReadAllText(HourFile(logType)).Contains(text))
                return true;
        return false;
    }

    [Fact]
    public void ImportFileText_appends_a_line_to_the_hourly_file()
    {
        string logType = "test-" + Guid.NewGuid().ToString("N");
        Logger.ImportFileText("日志 line", logType, "LoggerTests");
        Assert.True(Logged(logType, "LoggerTests=="));
        Assert.EndsWith("==日志 line" + Environment.NewLine, File.ReadAllText(HourFile(logType)));
    }

    [Fact]
    public void ImportFileText_releases_the_log_after_a_write_fails()
    {
        // A folder stands where this hour's file of the log type would be, so opening it throws.
        string broken = "test-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(HourFile(broken));
        Logger.ImportFileText("lost", broken, "LoggerTests");
        Thread.Sleep(300);
        // Writes on any other thread wait for this mutex: the failed write must not keep it.
        Mutex mutex = (Mutex)typeof(Logger).GetField("Mx", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.True(mutex.WaitOne(1000));
        mutex.ReleaseMutex();
    }

    [Fact]
    public void ImportFileText_writes_nothing_for_null_or_empty_text()
    {
        string logType = "test-" + Guid.NewGuid().ToString("N");
        Logger.ImportFileText(null, logType, "LoggerTests");
        Logger.ImportFileText("", logType, "LoggerTests");
        Thread.Sleep(300);
        Assert.False(File.Exists(HourFile(logType)));
    }
}
