/*
 * Appends log lines to text files under the application's base directory, grouped by log type, day
 * and hour. The caller only queues the work on the thread pool and returns at once, so writes
 * happen later, in no guaranteed order, and any failure while writing is swallowed.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// 写入错误日志
/// </summary>
public class Logger
{
    private static Encoding Charset = new UTF8Encoding(false);
    private static Mutex Mx = new Mutex();
    private static AutoResetEvent Event = new AutoResetEvent(false);
    private static String PathBase = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// An empty or null message is dropped inside the queued work, so nothing is written and no
    /// folder is created.
    /// </summary>
    public static void ImportFileText(String param, String LogType, String FunType)
    {
        ThreadPool.QueueUserWorkItem(o =>
        {
            if (String.IsNullOrEmpty(param))
                return;
            try
            {
                //写日志
                String sPath = PathBase + "Log\\" + LogType + "\\" + DateTime.Now.ToString("yyMMdd") + "\\";
                // Example: type "error" at 14:05 on a day formatted as yyMMdd writes to
                // Log\error\<yyMMdd>\14log.txt; hours before ten give names such as "9log.txt".
                String file = String.Format(@"{0}{1}",sPath, DateTime.Now.Hour+"log.txt");
                if (!Directory.Exists(sPath))
                {
                    Directory.CreateDirectory(sPath);
                }
                // Serializes appends from concurrent pool threads to the same hourly file. The
                // mutex is released even when the write throws; any exception is swallowed.
                Mx.WaitOne();
                try
                {
                    using (var fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Write))
                    {
                        using (var wr = new StreamWriter(fs, Charset))
                        {
                            // Each entry is "\n\r" followed by the source, "==", the minute and
                            // second, "==" and the message, e.g.
                            // "CommerDAL->UpdateWXconfig==05:09==appid||Exception:0".
                            wr.WriteLine("\n\r" + FunType + "==" + DateTime.Now.ToString("mm:ss") + "==" + param);
                        }
                    }
                }
                finally
                {
                    Mx.ReleaseMutex();
                }
                Event.Reset();
            }
            catch {; }
        });
    }
}
