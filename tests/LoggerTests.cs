using System;
using System.IO;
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
    public void ImportFileText_writes_nothing_for_null_or_empty_text()
    {
        string logType = "test-" + Guid.NewGuid().ToString("N");
        Logger.ImportFileText(null, logType, "LoggerTests");
        Logger.ImportFileText("", logType, "LoggerTests");
        Thread.Sleep(300);
        Assert.False(File.Exists(HourFile(logType)));
    }
}
