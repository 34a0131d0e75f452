/*
 * Extracts the embedded remote-desktop engine to the local application-data folder, starts it and
 * asks it for its ID. The last engine started is the main engine, whose own window EngineWindow
 * keeps hidden; the connection window is another process and is never touched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace QuareVik
{
    // 내장 엔진 꺼내기·시작·ID 조회.
    internal static class Engine
    {
        public const string FileName = "rustdesk-1.5.3-jk22-npvf2-x86_64.exe";
        // 마지막으로 시작한 엔진. 기본 창 숨김이 이 프로세스만 본다.
        internal static Process MainProcess;

        // 같은 해시의 파일이 이미 있으면 그대로 쓰고, 아니면 새로 쓴 뒤 해시를 다시 확인한다.
        public static string EnsureExtracted()
        {
            byte[] data;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SOLLAZO.Engine"))
            {
                if (s == null) throw new InvalidOperationException("프로그램 안에 원격 엔진 파일이 없습니다.");
                using (var ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
            }
            string want;
            using (SHA256 h = SHA256.Create()) want = Hex(h.ComputeHash(data));
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareVik", "engine");
            string path = Path.Combine(dir, FileName);
            if (File.Exists(path) && Sha256OfFile(path) == want) return path;
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, data);
            if (Sha256OfFile(path) != want) throw new InvalidOperationException("원격 엔진 파일을 꺼낸 결과가 원본과 다릅니다.");
            return path;
        }

        public static void Start(string path, string args)
        {
            var psi = new ProcessStartInfo(path, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) };
            Process p = Process.Start(psi);
            if (p == null) throw new InvalidOperationException("원격 엔진을 시작하지 못했습니다.");
            MainProcess = p;
        }

        // 작업 스레드에서 잡는 곳 없이 불리므로 어떤 실패도 null 로 돌린다.
        public static string QueryId(string path)
        {
            try
            {
                var psi = new ProcessStartInfo(path, "--get-id")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                    WorkingDirectory = Path.GetDirectoryName(path)
                };
                using (Process p = Process.Start(psi))
                {
                    Task<string> output = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(10000))
                    {
                        try { p.Kill(); } catch (Exception) { }
                        return null;
                    }
                    if (!output.Wait(1000)) return null;
                    string id = output.Result.Trim();
                    return Regex.IsMatch(id, @"^[0-9]{9,10}$") ? id : null;
                }
            }
            catch (Exception) { return null; }
        }

        public static string Sha256OfFile(string path)
        {
            using (SHA256 h = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return Hex(h.ComputeHash(fs));
        }

        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder();
            foreach (byte x in b) sb.Append(x.ToString("X2"));
            return sb.ToString();
        }
    }

    // 엔진 기본 창이 보이면 숨긴다(약 300ms 마다). 연결 창은 다른 프로세스라 건드리지 않는다.
    internal static class EngineWindow
    {
        public static int HiddenCount;
        private const int SW_HIDE = 0;
        private static System.Windows.Forms.Timer timer;

        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);

        public static void Start()
        {
            if (timer == null)
            {
                timer = new System.Windows.Forms.Timer();
                timer.Interval = 300;
                timer.Tick += delegate
                {
                    try
                    {
                        Process p = Engine.MainProcess;
                        if (p == null || p.HasExited) return;
                        p.Refresh();
                        IntPtr h = p.MainWindowHandle;
                        if (h != IntPtr.Zero && IsWindowVisible(h) && ShowWindow(h, SW_HIDE)) HiddenCount++;
                    }
                    catch (Exception) { }
                };
            }
            timer.Start();
        }

        public static void Stop()
        {
            if (timer != null) timer.Stop();
        }
    }
}
