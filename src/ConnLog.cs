/*
 * Follows the engine's connection log, one event a line with TAB-separated fields:
 * "registered", "open <n> <kind> <peer id>", "auth <n>" and "close <n>", where n numbers the
 * connections of one engine run. A background thread reads new lines about every 250 ms and keeps
 * the counts under a lock; Reset deletes the file and zeroes everything before each engine start.
 * While Armed, a connection that opens after the first one is recorded as a second request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace QuareVik
{
    // 엔진 연결 기록(%APPDATA%\RustDesk\log\jk-conn.log) 읽기.
    internal static class ConnLog
    {
        private static readonly object gate = new object();
        private static readonly HashSet<string> opened = new HashSet<string>(), authorized = new HashSet<string>(), closed = new HashSet<string>();
        private static bool registered, armed, second;
        private static string secondKind, secondInfo;
        private static long pos;
        // Reset 마다 늘어난다. 읽는 도중 Reset 이 끼면 그 읽기는 버린다.
        private static int generation;
        private static Thread watcher;

        private static string LogFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "log", "jk-conn.log"); }
        }

        public static bool Registered { get { lock (gate) return registered; } }
        public static bool Armed { get { lock (gate) return armed; } set { lock (gate) armed = value; } }
        public static int OpenedCount { get { lock (gate) return opened.Count; } }
        public static int AuthorizedCount { get { lock (gate) return authorized.Count; } }
        public static bool SecondRequest { get { lock (gate) return second; } }
        public static string SecondKind { get { lock (gate) return secondKind; } }
        public static string SecondInfo { get { lock (gate) return secondInfo; } }

        // 열렸고 아직 닫히지 않은 연결 수.
        public static int OpenNow()
        {
            lock (gate)
            {
                int n = 0;
                foreach (string c in opened) if (!closed.Contains(c)) n++;
                return n;
            }
        }

        public static void Reset(bool armed)
        {
            lock (gate)
            {
                try { File.Delete(LogFile); } catch (Exception) { }
                opened.Clear(); authorized.Clear(); closed.Clear();
                registered = false; second = false; secondKind = null; secondInfo = null;
                pos = 0; generation++;
                ConnLog.armed = armed;
            }
        }

        public static void StartWatch()
        {
            if (watcher != null) return;
            watcher = new Thread(delegate()
            {
                while (true)
                {
                    try { ReadNew(); } catch (Exception) { }
                    Thread.Sleep(250);
                }
            });
            watcher.IsBackground = true;
            watcher.Start();
        }

        internal static void ReadNew()
        {
            int gen;
            lock (gate) gen = generation;
            FileStream fs;
            try { fs = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
            catch (FileNotFoundException) { lock (gate) pos = 0; return; }
            catch (DirectoryNotFoundException) { lock (gate) pos = 0; return; }
            using (fs)
            lock (gate)
            {
                if (gen != generation) return;
                if (fs.Length < pos) pos = 0;
                fs.Seek(pos, SeekOrigin.Begin);
                var buf = new byte[fs.Length - pos];
                int off = 0, n;
                while (off < buf.Length && (n = fs.Read(buf, off, buf.Length - off)) > 0) off += n;
                // 마지막 줄바꿈까지만 읽은 것으로 친다. 쓰는 중인 줄은 다음 차례에 읽는다.
                int end = Array.LastIndexOf(buf, (byte)'\n', off - 1 < 0 ? 0 : off - 1);
                if (off == 0 || end < 0) return;
                pos += end + 1;
                foreach (string line in Encoding.UTF8.GetString(buf, 0, end).Split('\n'))
                    Handle(line.TrimEnd('\r').Split('\t'));
            }
        }

        private static void Handle(string[] f)
        {
            if (f[0] == "registered") { registered = true; return; }
            if (f.Length < 2) return;
            if (f[0] == "auth") authorized.Add(f[1]);
            else if (f[0] == "close") closed.Add(f[1]);
            else if (f[0] == "open" && opened.Add(f[1]) && armed && opened.Count > 1 && !second)
            {
                string kind = f.Length > 2 ? f[2] : "";
                second = true;
                secondKind = kind == "screen" ? "화면 세션" : "기타 연결";
                secondInfo = "추가 연결 요청: " + secondKind + "(" + kind + ", 연결 " + f[1] + ", 상대 ID " + (f.Length > 3 ? f[3] : "-") + ")";
            }
        }
    }
}
