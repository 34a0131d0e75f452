/*
 * Appends one timestamped line per call to the day's session log under the local application-data
 * folder. It is called from catch blocks and pool threads, so it takes a lock and never throws.
 */
using System;
using System.IO;
using System.Text;

namespace QuareVik
{
    // 세션 기록: %LOCALAPPDATA%\QuareVik\logs\session-yyyyMMdd.log 에 한 줄씩 덧붙인다.
    internal static class SessionLog
    {
        public static string Tag;
        private static readonly object gate = new object();

        public static void Write(string line)
        {
            try
            {
                DateTime now = DateTime.Now;
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareVik", "logs");
                string text = now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Tag + "] " + line + "\r\n";
                lock (gate)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "session-" + now.ToString("yyyyMMdd") + ".log"), text, new UTF8Encoding(false));
                }
            }
            catch (Exception) { /* 기록 실패가 정리·상담을 막지 않는다 */ }
        }
    }
}
