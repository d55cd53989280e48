/*
 * Appends timestamped entries to a per-day text file: exceptions go through WriteErrLog and
 * free-text messages through WriteLog. Both methods build the path the same way, under appDir when
 * it is set and otherwise under the application's startup folder. Both write into the same
 * MemoryCardErrLog folder and the same daily file. One static lock serialises the two methods, so
 * entries from different threads in this process don't interleave. Failures while logging are
 * caught and dropped inside the methods, so a failed log write does not reach the caller as an
 * exception.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MemoryCard
{
    internal static class LogWriter
    {
        /// <summary>
        /// Shared by both write methods and held from opening the file until closing it, so within
        /// this process only one entry is being written at a time.
        /// </summary>
        static object lockFlag = new object();
        /// <summary>
        /// Base folder for the log directory; when it is empty the methods fall back to
        /// Application.StartupPath. A value assigned later only affects calls made after it.
        /// </summary>
        public static string appDir = string.Empty;

        /// <summary>
        /// 写异常日志
        /// </summary>
        /// <param name="ex"></param>
        internal static void WriteErrLog(Exception ex)
        {
            // A null exception writes nothing and does not take the lock.
            if (ex != null)
            {
                lock (lockFlag)
                {
                    FileStream fs = null;
                    try
                    {
                        string dir = string.Empty;
                        if (appDir.Length > 0)
                            dir = Path.Combine(appDir, "MemoryCardErrLog");
                        else
                            dir = Path.Combine(Application.StartupPath, "MemoryCardErrLog");
                        // One file per local calendar day: the name is the current date as eight
                        // digits plus .log. All entries from that day, error or plain, land in it,
                        // and the first write after midnight starts a new file.
                        string file = Path.Combine(dir,
                            DateTime.Now.ToString("yyyyMMdd") + ".log");
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        if (!File.Exists(file))
                        {
                            // File.Create makes an empty file open for writing, so the first entry
                            // starts at offset zero.
                            fs = File.Create(file);
                        }
                        else
                        {
                            // Resetting the attributes to Normal clears flags such as read-only
                            // that would make the open for writing fail. FileMode.Append positions
                            // the stream at the end, so earlier entries are kept.
                            File.SetAttributes(file, FileAttributes.Normal);
                            fs = File.Open(file, FileMode.Append);
                        }

                        if (fs != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("出现时间：\r\n");
                            // Milliseconds are included so entries written within the same second
                            // can still be ordered.
                            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                            sb.Append("\r\n异常类型：\r\n");
                            sb.Append(ex.GetType().ToString());
                            sb.Append("\r\n异常信息：\r\n");
                            // Each section label is written even when its value is missing, so
                            // every entry keeps the same layout with an empty section instead.
                            if (!String.IsNullOrEmpty(ex.Message))
                            {
                                sb.Append(ex.Message);//出现异常的错误信息
                            }
                            sb.Append("\r\n异常方法：\r\n");
                            // TargetSite and StackTrace are null for an exception that was
                            // constructed but never thrown, hence the checks before reading them.
                            if (ex.TargetSite != null && !String.IsNullOrEmpty(ex.TargetSite.Name))
                            {
                                sb.Append(ex.TargetSite.Name);//导致异常的方法
                            }
                            sb.Append("\r\n异常堆栈：\r\n");
                            if (!String.IsNullOrEmpty(ex.StackTrace))
                            {
                                sb.Append(ex.StackTrace);//最重要的信息：堆栈
                            }

                            // Only the first inner exception is written; deeper InnerException
                            // levels are not followed.
                            if (ex.InnerException != null)
                            {
                                sb.Append("\r\n\r\nInnerException异常信息：\r\n");
                                if (!String.IsNullOrEmpty(ex.InnerException.Message))
                                {
                                    sb.Append(ex.InnerException.Message);//错误信息
                                }
                                sb.Append("\r\nInnerException异常方法：\r\n");
                                if (ex.InnerException.TargetSite != null && !String.IsNullOrEmpty(ex.InnerException.TargetSite.Name))
                                {
                                    sb.Append(ex.InnerException.TargetSite.Name);//导致异常的方法
                                }
                                sb.Append("\r\nInnerException异常堆栈：\r\n");
                                if (!String.IsNullOrEmpty(ex.InnerException.StackTrace))
                                {
                                    sb.Append(ex.InnerException.StackTrace);//最重要的信息：堆栈
                                }
                            }

                            sb.Append("\r\n--------------------------------------------------------------------\r\n\r\n");

                            // GetBytes emits no byte-order mark, so appending to an existing file
                            // never inserts one mid-file.
                            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
                            fs.Write(data, 0, data.Length);
                            fs.Flush();
                        }
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        try
                        {
                            // fs stays null when the directory or file step threw, leaving nothing
                            // to close; errors from closing are swallowed as well.
                            if (fs != null)
                            {
                                fs.Close();
                                fs.Dispose();
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// 写普通日志
        /// </summary>
        /// <param name="msg"></param>
        internal static void WriteLog(string msg)
        {
            // Null, empty and whitespace-only messages are ignored; the message is trimmed before
            // it is written.
            if (msg != null && !String.IsNullOrEmpty(msg.Trim()))
            {
                lock (lockFlag)
                {
                    FileStream fs = null;
                    try
                    {
                        string dir = string.Empty;
                        if (appDir.Length > 0)
                            dir = Path.Combine(appDir, "MemoryCardErrLog");
                        else
                            dir = Path.Combine(Application.StartupPath, "MemoryCardErrLog");
                        string file = Path.Combine(dir,
                            DateTime.Now.ToString("yyyyMMdd") + ".log");
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        if (!File.Exists(file))
                        {
                            fs = File.Create(file);
                        }
                        else
                        {
                            File.SetAttributes(file, FileAttributes.Normal);
                            fs = File.Open(file, FileMode.Append);
                        }

                        if (fs != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("时间：\r\n");
                            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"));
                            sb.Append("\r\n日志信息：\r\n");
                            sb.Append(msg.Trim());//日志信息
                            sb.Append("\r\n--------------------------------------------------------------------\r\n\r\n");

                            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
                            fs.Write(data, 0, data.Length);
                            fs.Flush();
                        }
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        try
                        {
                            if (fs != null)
                            {
                                fs.Close();
                                fs.Dispose();
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
        }
    }
}
