/*
 * Appends timestamped lines to daily log files, and each write is guarded by a process-local mutex
 * so lines from different threads do not mix. The one-argument ToLog writes under the local
 * application data folder and drops any error. The three-argument form keeps one mutex per
 * folder-and-prefix key and sends its own failures to an exception log beside the executable.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BriroNia
{
    public class Logger
    {
        static System.Threading.Mutex log_lock = new System.Threading.Mutex();
        /// <summary>
        /// Writes to LocalApplicationData\AccessControl\log\yyyyMMdd.log, creating the folder if
        /// needed, and reopens the file in append mode for each line. Milliseconds are not
        /// zero-padded, so 70 ms prints as ".70" and 700 ms as ".700".
        /// </summary>
        public static void ToLog(String msg)
        {
            log_lock.WaitOne();
            try
            {
                string logPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

                DateTime dt = DateTime.Now;
                String logFile = String.Format("{0:d4}{1:d2}{2:d2}.log", dt.Year, dt.Month, dt.Day);

                String logFolder= System.IO.Path.Combine(logPath, "AccessControl\\log");
                if (!System.IO.Directory.Exists(logFolder))
                {
                    System.IO.Directory.CreateDirectory(logFolder);
                }

                logFile = System.IO.Path.Combine(logFolder, logFile);
                using (System.IO.StreamWriter writer =
                    new System.IO.StreamWriter(logFile, true, Encoding.UTF8))
                {
                    writer.WriteLine(String.Format("{0:d2}:{1:d2}:{2:d2}.{3:d} {4}",
                        dt.Hour, dt.Minute, dt.Second, dt.Millisecond,
                        msg));
                }
            }
            catch
            {

            }
            // Placed after the catch-all, so a failed write still frees the lock.
            log_lock.ReleaseMutex();
        }

        static Dictionary<String, System.Threading.Mutex> dictLogLock = new Dictionary<string,System.Threading.Mutex>();
        /// <summary>
        /// The dictionary is locked, so two threads asking for a new key at the same time get the
        /// same mutex.
        /// </summary>
        static System.Threading.Mutex GetLock(String k)
        {
            lock (dictLogLock)
            {
                if (dictLogLock.ContainsKey(k))
                {
                    return dictLogLock[k];
                }
                // Entries are never removed, so one mutex stays alive for each distinct key used.
                System.Threading.Mutex mx = new System.Threading.Mutex();
                dictLogLock.Add(k, mx);
                return dictLogLock[k];
            }
        }

        /// <summary>
        /// The lock key is logPath and filePrefix joined with nothing between, so two pairs with
        /// the same joined text share one mutex. The file is log\&lt;filePrefix&gt;_yyyyMMdd.log
        /// under logPath. Any exception, including one from creating the folder, goes to
        /// ToExceptionLog, and the finally block releases the mutex either way.
        /// </summary>
        public static void ToLog(String logPath, String filePrefix, String msg)
        {
            System.Threading.Mutex mx = GetLock(logPath + filePrefix);
            try
            {
                mx.WaitOne();

                DateTime dt = DateTime.Now;
                String logFile = String.Format("{0}_{1:d4}{2:d2}{3:d2}.log", filePrefix, dt.Year, dt.Month, dt.Day);

                String folder = System.IO.Path.Combine(logPath, "log");
                if (!System.IO.Directory.Exists(folder))
                {
                    System.IO.Directory.CreateDirectory(folder);
                }
                logFile = System.IO.Path.Combine(folder, logFile);

                using (System.IO.StreamWriter writer =
                    new System.IO.StreamWriter(logFile, true, Encoding.UTF8))
                {
                    writer.WriteLine(String.Format("{0:d2}:{1:d2}:{2:d2}.{3:d} {4}",
                        dt.Hour, dt.Minute, dt.Second, dt.Millisecond,
                        msg));
                }
            }
            catch (Exception ex)
            {
                ToExceptionLog(ex.ToString());
            }
            finally
            {
                mx.ReleaseMutex();
            }
        }
        /// <summary>
        /// Takes no lock and lets its own exceptions reach the caller; ToLog's finally block still
        /// releases that caller's mutex.
        /// </summary>
        static void ToExceptionLog(String msg)
        {
            // Writes log\exception_yyyyMMdd.log under the application folder.
            String folder = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "log");

            DateTime dt = DateTime.Now;
            // CreateDirectory does nothing when the folder already exists, so no existence check
            // is needed.
            System.IO.Directory.CreateDirectory(folder);
            String file = String.Format("exception_{0:d4}{1:d2}{2:d2}.log", dt.Year, dt.Month, dt.Day);

            using (System.IO.StreamWriter writer =
                new System.IO.StreamWriter(System.IO.Path.Combine(folder, file), true, Encoding.UTF8))
            {
                writer.WriteLine(String.Format("{0:d2}:{1:d2}:{2:d2}.{3:d} {4}",
                    dt.Hour, dt.Minute, dt.Second, dt.Millisecond,
                    msg));
            }
        }
    }
}
