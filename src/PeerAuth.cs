/*
 * Writes short-lived password files into a peer folder under the config directory, and later
 * removes only the files it can prove it created. Write first saves a marker list of "intent"
 * entries with a random salt and a SHA-256 verifier. It then creates both name variants and
 * upgrades each entry to "owned" with its volume-and-index file ID. StartKeep runs a thread that
 * recreates deleted files for KeepSeconds. Cleanup reopens each listed file, judges ownership by
 * file ID or by recomputing the verifier, and deletes through that same handle. The gate lock
 * serialises Write, the keeper loop and Cleanup over the shared paths and content.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

namespace QuareVik
{
    // 피어 저장소에 남기는 인증 기록을 프로그램이 스스로 지운다.
    // 표식에는 원문이 아니라 salt(16바이트) 뒤에 h1 을 붙여 SHA256 한 값을 저장하고,
    // 정리할 때 파일 ID 나 이 검증값이 맞는 파일만 지운다.
    internal static class PeerAuth
    {
        // 두 RustDesk 구성요소의 설정 변경 감지는 쓰기가 끝난 뒤 몇백 ms 운에 기대므로 넉넉히 둔다.
        public const int KeepSeconds = 20;
        /// <summary>
        /// Information class value for SetFileInformationByHandle that marks an open file to be
        /// deleted when its last handle closes.
        /// </summary>
        private const Int32 FileDispositionInfoClass = 4;   // FILE_DISPOSITION_INFO

        /// <summary>
        /// When set, replaces the application-data config folder, so the peer folder and marker
        /// paths all move with it.
        /// </summary>
        internal static string TestCfg = null;   // 검증 전용
        /// <summary>
        /// Shared with the keeper thread: Write sets both, Forget zeroes and drops content, and
        /// Cleanup drops paths only once no marker entries remain.
        /// </summary>
        private static string[] paths;
        private static byte[] content;
        private static Thread keeper;
        /// <summary>
        /// Volatile so the keeper loop sees a stop request without taking the lock.
        /// </summary>
        private static volatile bool stopKeep;
        private static readonly object gate = new object();   // 기록·상담 시작·정리가 번갈아 만지는 공용 목록 보호
        /// <summary>
        /// If the keeper is still alive after this wait, JoinKeeper reports failure and
        /// CloseAndCleanup defers cleanup.
        /// </summary>
        internal static int KeepJoinMs = 3000;

        /// <summary>
        /// Counts files the keeper recreated; Write resets it to zero.
        /// </summary>
        public static int Rewrites;
        // 검증 전용 대조점
        internal static Action<string> HookBeforeDelete;   // 소유 확인을 마친 경로
        /// <summary>
        /// Runs after the deletion handle has closed and before the post-delete probe.
        /// </summary>
        internal static Action<string> HookAfterClose;

        // 파일을 연 채로 정체성과 내용을 보고, 정리는 SetFileInformationByHandle 로 한다.
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle h, out BY_HANDLE_FILE_INFORMATION i);
        /// <summary>
        /// Only Vol, IdxHi and IdxLo are read, by FileId.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct BY_HANDLE_FILE_INFORMATION { public uint Attr; public System.Runtime.InteropServices.ComTypes.FILETIME C, A, W; public uint Vol, SizeHi, SizeLo, Links, IdxHi, IdxLo; }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle h, int cls, ref FILE_DISPOSITION_INFO info, UInt32 size);
        /// <summary>
        /// Marshalled as a single byte, so Marshal.SizeOf gives the one-byte size that is passed to
        /// the native call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct FILE_DISPOSITION_INFO { [MarshalAs(UnmanagedType.U1)] public bool DeleteFile; }

        private static string Cfg { get { return TestCfg ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "config"); } }
        private static string PeerDir { get { return Path.Combine(Cfg, "peers"); } }
        /// <summary>
        /// The marker lives in the config folder beside peers; while it is being rewritten, a
        /// ".tmp" sibling holds the new copy.
        /// </summary>
        internal static string ListFile { get { return Path.Combine(Cfg, "jk-peer-auth.txt"); } }

        /// <summary>
        /// Builds the ID from the volume serial and the 64-bit file index as uppercase hex. For
        /// example, volume 0x1A2B3C4D with index 0xABCD gives "1A2B3C4D-000000000000ABCD". Returns
        /// null if the query fails, which disables ID-based ownership for that file.
        /// </summary>
        private static string FileId(FileStream fs)
        {
            BY_HANDLE_FILE_INFORMATION info; if (!GetFileInformationByHandle(fs.SafeFileHandle, out info)) return null;
            return info.Vol.ToString("X8") + "-" + info.IdxHi.ToString("X8") + info.IdxLo.ToString("X8");
        }

        /// <summary>
        /// Gives two paths for one id: "&lt;id&gt;.toml" and "base64_" plus the base64 of the UTF-8
        /// bytes of id followed by "/r", with padding trimmed. Both forms must pass the Cleanup
        /// filename filter.
        /// </summary>
        public static string[] Names(string id)
        {
            return new string[] {
                Path.Combine(PeerDir, id + ".toml"),
                Path.Combine(PeerDir, "base64_" + Convert.ToBase64String(Encoding.UTF8.GetBytes(id + "/r")).TrimEnd('=') + ".toml"),
            };
        }

        // 파일 상태 확인 실패는 "없음" 과 구분해 Error 로 돌린다.
        // "없음" 으로 여기면 소유를 모르는 파일을 우리 것으로 여겨 지울 수 있다.
        internal enum PState { Missing, Exists, Error, Absent = Missing }

        // Error 를 Missing 로 접으면 호출 쪽이 "몰라서 그대로 둠" 과 "진짜 없음" 을 구분 못 한다.
        internal static PState Probe(string p, out string err)
        {
            // GetAttributes serves only as an existence test. Only not-found exceptions count as
            // Missing; any other exception, such as access denied or a bad path, becomes Error
            // with its type name in err.
            err = null;
            try { File.GetAttributes(p); return PState.Exists; }
            catch (FileNotFoundException) { return PState.Missing; }
            catch (DirectoryNotFoundException) { return PState.Missing; }
            catch (Exception ex) { err = ex.GetType().Name; return PState.Error; }
        }

        // 판단이 필요한 호출자는 위 함수를 쓴다.
        private static PState Probe(string p) { string e; return Probe(p, out e); }

        public static bool Pending
        {
            // True unless both the marker and its temp copy are confirmed absent, so a probe error
            // also counts as pending and makes Write refuse.
            get { return Probe(ListFile) != PState.Missing || Probe(ListFile + ".tmp") != PState.Missing; }
        }

        /// <summary>
        /// State is "intent" before the file exists, "owned" once it was created and its ID read,
        /// or "legacy" for old path-only lines.
        /// </summary>
        internal sealed class Entry { public string State, Path, Id, Verifier; }
        internal sealed class Marker { public string Salt; public List<Entry> Items = new List<Entry>(); }

        internal static Marker ReadMarker()
        {
            string err;
            PState st = Probe(ListFile, out err);
            if (st == PState.Missing) return null;
            // 읽기에 실패했다고 해서 없는 것으로 여겨 삭제해서는 안 된다
            if (st == PState.Error) throw new IOException("표식 확인 실패(" + err + ")");
            Marker m = new Marker();
            // Lines are trimmed; "salt=" sets the salt and "ver=" is ignored. Four-field pipe
            // lines become entries, and any other line becomes a legacy entry that cleanup never
            // deletes.
            foreach (string raw in File.ReadAllLines(ListFile))
            {
                string line = raw.Trim(); if (line.Length == 0) continue;
                if (line.StartsWith("salt=")) { m.Salt = line.Substring(5); continue; }
                if (line.StartsWith("ver=")) continue;
                string[] f = line.Split('|');
                if (f.Length == 4) m.Items.Add(new Entry { State = f[0], Path = f[1], Id = f[2], Verifier = f[3] });
                // 이전 형식: 경로만, 소유 증명 없음 → 지우지 않음
                else m.Items.Add(new Entry { State = "legacy", Path = line, Id = "-", Verifier = "-" });
            }
            return m;
        }

        /// <summary>
        /// A null or empty marker deletes both marker files and confirms each one is gone, throwing
        /// otherwise. A non-empty marker is written whole to the temp file and then swapped in.
        /// </summary>
        internal static void WriteMarker(Marker m)
        {
            string tmp = ListFile + ".tmp";
            if (m == null || m.Items.Count == 0)
            {
                // 빈 표식을 "정리 끝" 으로 받아들이지 말고, 표식 두 개를 실제로 지우고 지운 것을 다시 확인한다.
                foreach (string tp in new[] { ListFile, tmp })
                {
                    string terr; PState st = Probe(tp, out terr);
                    if (st == PState.Error) throw new IOException("표식 확인 실패(" + terr + ")");
                    if (st == PState.Exists) File.Delete(tp);
                    if (Probe(tp, out terr) != PState.Missing) throw new IOException("표식 삭제 뒤 확인 실패");
                }
                return;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("ver=15\n");   // 표식 형식: salt + Verifier = SHA256(salt‖h1) 저장
            sb.Append("salt=" + m.Salt + "\n");
            foreach (Entry e in m.Items) sb.Append(e.State + "|" + e.Path + "|" + e.Id + "|" + e.Verifier + "\n");
            byte[] data = new UTF8Encoding(false).GetBytes(sb.ToString());
            // Flush(true) asks for a write-through to disk before the temp file replaces the live
            // marker.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { fs.Write(data, 0, data.Length); fs.Flush(true); }
            // File.Replace needs an existing destination and File.Move needs it absent, so this
            // probe chooses between them; a probe error stops before either call.
            string err; PState cs = Probe(ListFile, out err);
            if (cs == PState.Error) throw new IOException("표식 확인 실패(" + err + ")");
            if (cs == PState.Exists) File.Replace(tmp, ListFile, null);
            else File.Move(tmp, ListFile);
        }

        private static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder();
            // Lowercase hex, two characters per byte.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        // salt 와 h1 을 이어 SHA256 한 값의 16진 문자열.
        private static string Verifier(string saltHex, byte[] h1)
        {
            // Reads the salt two hex characters at a time, so Write's 32-character salt yields 16
            // bytes. With a 32-byte h1 the hashed buffer is 48 bytes, and the result is 64 hex
            // characters, the length Judge requires.
            byte[] salt = new byte[saltHex.Length / 2];
            for (int i = 0; i < salt.Length; i++) salt[i] = Convert.ToByte(saltHex.Substring(i * 2, 2), 16);
            byte[] buf = new byte[salt.Length + h1.Length];
            Array.Copy(salt, buf, salt.Length); Array.Copy(h1, 0, buf, salt.Length, h1.Length);
            // The joined buffer is zeroed once the hash is taken.
            using (SHA256 s = SHA256.Create()) { string r = Hex(s.ComputeHash(buf)); Array.Clear(buf, 0, buf.Length); return r; }
        }

        /// <summary>
        /// Returns null on success or a reason string. The id must be 9 or 10 digits and h1 exactly
        /// 32 bytes.
        /// </summary>
        public static string Write(string id, byte[] h1)
        {
            if (!Regex.IsMatch(id ?? "", @"^[0-9]{9,10}$") || h1 == null || h1.Length != 32) return "형식";
            // 정리가 목록을 비우고 판정값을 지운 순간에 기록이 시작하면 쓴 줄이 전부 보호 장치 밖이 되므로 잠근다.
            lock (gate)
            {
            // 목록이 남아 있으면 이전 기록의 정리가 아직 끝나지 않았다는 뜻이다.
            if (Pending) return "이전 인증 피어 파일 정리가 끝나지 않아 쓰지 않음";
            string[] names = Names(id);
            // 같은 번호의 기존 기록은 RustDesk 쪽 잔해일 수도, 진행 중인 연결일 수도 있으므로 덮어쓰지 않는다.
            foreach (string p in names)
            {
                PState st = Probe(p);
                // Both name variants are checked before anything is written, so a refusal leaves
                // no marker and no file behind.
                if (st == PState.Exists) return "같은 번호의 기존 연결 기록이 있어 쓰지 않음";
                if (st == PState.Error) return "같은 이름 파일 상태를 확인하지 못해 쓰지 않음";
            }
            Directory.CreateDirectory(PeerDir);

            // Each write gets a fresh 16-byte salt, so the same h1 gives a different verifier in
            // every session.
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            Marker m = new Marker { Salt = Hex(salt) };
            string verifier = Verifier(m.Salt, h1);
            // Entries start as "intent" with Id "-", so until the second marker write they can
            // only be proven ours through the verifier.
            foreach (string p in names) m.Items.Add(new Entry { State = "intent", Path = p, Id = "-", Verifier = verifier });
            // 파일을 만들기 전에 먼저 적어 둔다.
            // 쓰는 도중 프로세스가 죽어도 나중의 정리가 이 파일을 찾아 지우도록.
            WriteMarker(m);

            // The body is one password line listing the ASCII codes of the encoded string. For
            // example, "00ab" becomes "password = [48, 48, 97, 98]"; Judge parses the same shape
            // back.
            string enc = RdCrypt.EncStr00(h1, RdCrypt.MachineKey());
            var sb = new StringBuilder("password = [");
            byte[] raw = Encoding.ASCII.GetBytes(enc);
            for (int i = 0; i < raw.Length; i++) { if (i > 0) sb.Append(", "); sb.Append(raw[i]); }
            sb.Append("]\n");
            // Kept in the shared field so the keeper can rewrite identical bytes; Forget zeroes
            // it.
            content = new UTF8Encoding(false).GetBytes(sb.ToString());
            Array.Clear(raw, 0, raw.Length);
            sb = null; enc = null;

            // Published inside the lock, before the files exist, so the keeper never sees the
            // paths without their content.
            paths = names;
            Rewrites = 0;
            string errs = null;
            foreach (Entry en in m.Items)
            {
                try
                {
                    // CreateNew throws if a file appeared since the probe, so an existing file is
                    // never overwritten. If FileId fails, the entry stays "intent". Each failure
                    // replaces errs, so only the last creation error is reported.
                    using (var fs = new FileStream(en.Path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { fs.Write(content, 0, content.Length); var fid = FileId(fs); if (fid != null) { en.State = "owned"; en.Id = fid; } }
                }
                catch (Exception ex) { errs = "인증 피어 파일 생성 실패(" + ex.GetType().Name + ")"; }
            }
            // Records the "owned" states and IDs. If this write fails, the earlier intent marker
            // still lists both paths for cleanup.
            try { WriteMarker(m); }
            catch (Exception ex) { errs = (errs == null ? "" : errs + ", ") + "표식 갱신 실패(" + ex.GetType().Name + ")"; }
            return errs;
            }
        }

        // 보호 장치는 KeepSeconds 동안 지워진 인증 피어 파일을 다시 만든다.
        public static void StartKeep()
        {
            if (!JoinKeeper()) return;   // 앞 보호 장치를 먼저 멈춰 두 스레드가 판정값을 동시에 만지지 않게 함(안 멈추면 새로 띄우지 않음)
            stopKeep = false;
            // The deadline is fixed when the keeper starts. With KeepSeconds 20 and a 150 ms
            // sleep, the loop makes about 133 passes.
            DateTime until = DateTime.UtcNow.AddSeconds(KeepSeconds);
            keeper = new Thread(delegate()
            {
                while (!stopKeep && DateTime.UtcNow < until)
                {
                    lock (gate)   // 정리가 파일을 지우고 판정값을 비우는 사이에 재작성하지 못하고 막는다.
                    {
                        // Null paths or content means Cleanup or Forget has run, so the keeper
                        // stops.
                        if (stopKeep || paths == null || content == null) break;
                        foreach (string p in paths)
                        try { if (!File.Exists(p)) { using (var fs = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None)) fs.Write(content, 0, content.Length); Rewrites++; } }
                        catch (Exception) { /* 상담 진행을 막지 않음 */ }
                    }
                    Thread.Sleep(150);
                }
                // Whether it timed out or was stopped, the thread zeroes content under the lock as
                // it exits.
                lock (gate) Forget();
            });
            keeper.IsBackground = true;
            keeper.Start();
        }

        public static bool StopKeep()   // true = 보호 장치를 확실히 멈춘 상태
        {
            // Content is zeroed here only when the keeper is confirmed stopped.
            bool ok = JoinKeeper();
            if (ok) lock (gate) Forget();
            return ok;
        }

        private static bool JoinKeeper()
        {
            stopKeep = true;
            Thread k = keeper;
            // On timeout, keeper stays set, so a later JoinKeeper waits on the same thread again.
            if (k != null && k.IsAlive && !k.Join(KeepJoinMs)) return false;   // 멈추지 않은 보호 장치를 빼앗아 들지 않는다.
            keeper = null;
            return true;
        }

        private static void Forget()
        {
            if (content != null) Array.Clear(content, 0, content.Length);
            content = null;
        }

        private enum Own { Deleted, NotOurs, Missing, Unknown, DeleteFailed }

        /// <summary>
        /// The file is opened with read, attribute and delete rights while others may only read, so
        /// it cannot be written, renamed or deleted between the ownership check and the delete
        /// mark. Deletion takes effect when this handle closes; a second probe then confirms it.
        /// </summary>
        private static Own CheckAndDelete(Entry e, string salt, byte[] key, HashSet<string> errs, Result r)
        {
            string probeErr; PState pr = Probe(e.Path, out probeErr);
            if (pr == PState.Missing) return Own.Missing;
            if (pr == PState.Error) { errs.Add("접근 " + probeErr); return Own.Unknown; }
            string fid;
            try
            {
                // 다른 프로세스에는 읽기만 허용하고, 삭제 권한을 가진 핸들로 열어 확인한다.
                using (var fs = new FileStream(e.Path, FileMode.Open, System.Security.AccessControl.FileSystemRights.ReadData | System.Security.AccessControl.FileSystemRights.ReadAttributes | System.Security.AccessControl.FileSystemRights.Delete | System.Security.AccessControl.FileSystemRights.Synchronize, FileShare.Read, 4096, FileOptions.None))
                {
                    fid = FileId(fs);
                    // Reads the whole file, looping because a single Read may return fewer bytes.
                    var data = new byte[fs.Length];
                    int off = 0;
                    while (off < data.Length) { int n = fs.Read(data, off, data.Length - off); if (n <= 0) break; off += n; }
                    Own o = Judge(e, fid, data, salt, key, errs);
                    Array.Clear(data, 0, data.Length);
                    if (o != Own.Deleted) return o;

                    if (HookBeforeDelete != null) HookBeforeDelete(e.Path);
                    // 지울 때도 확인한 핸들을 그대로 써서, 확인과 지우기 사이에 다른 파일로 바뀌는 틈이 없다.
                    var info = new FILE_DISPOSITION_INFO { DeleteFile = true };
                    if (!SetFileInformationByHandle(fs.SafeFileHandle, FileDispositionInfoClass, ref info, (uint)Marshal.SizeOf(typeof(FILE_DISPOSITION_INFO))))
                    { errs.Add("삭제 표시 오류 " + Marshal.GetLastWin32Error()); return Own.DeleteFailed; }
                }
            }
            catch (FileNotFoundException) { return Own.Missing; }
            catch (DirectoryNotFoundException) { return Own.Missing; }
            catch (Exception ex) { errs.Add("열기·읽기 " + ex.GetType().Name); return Own.Unknown; }

            if (HookAfterClose != null) HookAfterClose(e.Path);

            // Missing after close means the mark took effect. Any other file at the path is
            // identified by reopening it.
            string e2; PState pr2 = Probe(e.Path, out e2);
            if (pr2 == PState.Missing) return Own.Deleted;
            if (pr2 == PState.Error) { errs.Add("삭제 뒤 확인 " + e2); return Own.DeleteFailed; }
            try
            {
                // 삭제 뒤 같은 경로에 파일이 있으면 공유 모드로 넉넉히 열어 파일 ID 로 같은 파일인지 확인한다.
                using (var fs = new FileStream(e.Path, FileMode.Open, System.Security.AccessControl.FileSystemRights.ReadAttributes | System.Security.AccessControl.FileSystemRights.Synchronize, FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.None))
                {
                    string fid2 = FileId(fs);
                    // Distinct non-null IDs mean ours is gone and a new file has taken the path.
                    // If either ID is null, the file is counted as not deleted.
                    if (fid2 != null && fid != null && fid2 != fid) { r.NewAfter++; return Own.Deleted; }
                }
                errs.Add("삭제 뒤에도 같은 파일");
                return Own.DeleteFailed;
            }
            catch (FileNotFoundException) { return Own.Deleted; }
            catch (Exception ex) { errs.Add("삭제 뒤 확인 " + ex.GetType().Name); return Own.DeleteFailed; }
        }

        /// <summary>
        /// An owned entry whose stored ID equals the current one is accepted at once. Otherwise the
        /// password bytes are decoded with RdCrypt.DecStr00 when they start with "00", or taken raw
        /// when exactly 32 bytes, and the verifier is compared. No password line gives NotOurs; a
        /// missing salt or key, or unreadable bytes, gives Unknown.
        /// </summary>
        private static Own Judge(Entry e, string fid, byte[] data, string salt, byte[] key, HashSet<string> errs)
        {
            // 표식 기록 시점의 파일 ID 가 같을 때만 판정값 일치와 같은 증거로 인정한다.
            if (e.State == "owned" && fid != null && fid == e.Id) return Own.Deleted;
            if (salt == null || e.Verifier == null || e.Verifier.Length != 64 || key == null) { errs.Add("검증 정보 없음"); return Own.Unknown; }
            string ascii = Encoding.UTF8.GetString(data);
            Match m = Regex.Match(ascii, @"(?m)^\s*password\s*=\s*\[([0-9,\s]*)\]", RegexOptions.Singleline);
            ascii = null;
            if (!m.Success) return Own.NotOurs;
            var vals = new List<byte>();
            foreach (string tok in m.Groups[1].Value.Split(new[] { ',', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            { byte v; if (!byte.TryParse(tok, out v)) { errs.Add("판독 실패"); return Own.Unknown; } vals.Add(v); }
            byte[] raw = vals.ToArray(); vals.Clear();
            byte[] h1 = null;
            string s = Encoding.ASCII.GetString(raw);
            try
            {
                if (s.StartsWith("00")) h1 = RdCrypt.DecStr00(s, key);
                else if (raw.Length == 32) h1 = (byte[])raw.Clone();
            }
            catch (Exception) { h1 = null; }
            Array.Clear(raw, 0, raw.Length); s = null;
            // Anything other than a 32-byte result cannot be compared against a Write verifier.
            if (h1 == null || h1.Length != 32) { if (h1 != null) Array.Clear(h1, 0, h1.Length); errs.Add("판독 실패"); return Own.Unknown; }
            bool match = Verifier(salt, h1) == e.Verifier;
            Array.Clear(h1, 0, h1.Length);
            return match ? Own.Deleted : Own.NotOurs;
        }

        public sealed class Result
        {
            /// <summary>
            /// Listed counts every entry. NotOurs and Skipped do not make Clean false.
            /// </summary>
            public int Listed, Deleted, Missing, NotOurs, Unknown, Failed, Skipped, NewAfter;
            public bool Deferred;           // 정리 자체를 보류했다(재작성 정지·엔진 종료를 확인 못 함). Clean 은 거짓이다.
            public string DeferReason;
            public bool Clean { get { return !Deferred && Unknown == 0 && Failed == 0; } }
            public override string ToString()
            {
                if (Deferred) return "정리 보류: " + DeferReason;
                return "목록 " + Listed + "개: 삭제 " + Deleted + ", 이미 없음 " + Missing + ", 같은 경로 다른 파일 보존 " + NotOurs + ", 소유 불명 보존 " + Unknown + ", 삭제·확인 실패 " + Failed
                    + (NewAfter > 0 ? ", 삭제 뒤 같은 경로 새 파일 보존 " + NewAfter : "")
                    + (Skipped > 0 ? ", 범위 밖 무시 " + Skipped : "") + (Errors.Length > 0 ? " (" + Errors + ")" : "");
            }
            public string Errors = "";
        }

        public static Result Cleanup()
        {
            lock (gate)   // 정리 도중 보호 장치가 파일을 다시 만들지 않도록 잠근다.
            {
            var result = new Result();
            // 본 표식이 없으면 남은 임시 표식만 지운다.
            string tmp = ListFile + ".tmp"; string probeErr;
            // A probe error returns before any deletion and leaves the marker for the next run.
            PState ls = Probe(ListFile, out probeErr);
            // 본 목록을 읽지 못했다면 정리를 끝낸 것이 아니다. 다음 정리를 위해 표식을 남긴다.
            if (ls == PState.Error) { result.Failed++; result.Errors = "표식 확인 " + probeErr; return result; }
            if (ls == PState.Missing)
            {
                PState ts = Probe(tmp, out probeErr);
                if (ts == PState.Error) { result.Failed++; result.Errors = "임시 표식 확인 " + probeErr; return result; }
                // With no live marker, a leftover temp file holds nothing actionable, so it is
                // deleted and its absence confirmed.
                if (ts == PState.Exists) { try { File.Delete(tmp); if (Probe(tmp, out probeErr) != PState.Missing) throw new IOException("삭제 뒤 확인 실패"); } catch (Exception ex) { result.Failed++; result.Errors = "임시 표식 " + ex.GetType().Name; return result; } }
                paths = null;
                return result;
            }
            Marker m;
            try { m = ReadMarker(); }
            catch (Exception ex) { result.Failed++; result.Errors = "표식 읽기 " + ex.GetType().Name; return result; }
            if (m == null) { result.Failed++; result.Errors = "표식 읽기 중 사라짐"; return result; }
            byte[] key = null;
            // If the key cannot be read, only entries matching by file ID can be deleted; Judge
            // returns Unknown for the rest.
            try { key = RdCrypt.MachineKey(); } catch (Exception) { }

            // The trailing separator keeps sibling folders that share the prefix, such as
            // "peers2", from passing the StartsWith check.
            string root = Path.GetFullPath(PeerDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var keep = new List<Entry>();
            var errs = new HashSet<string>();
            foreach (Entry e in m.Items)
            {
                result.Listed++;
                string full;
                try { full = Path.GetFullPath(e.Path); }
                catch (Exception) { result.Skipped++; continue; }
                // Entries outside the peer folder or with other names are skipped and are not
                // added to keep, so the rewrite below drops them from the marker.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(full), @"^([0-9]{9,10}|base64_[A-Za-z0-9+/]+)\.toml$"))
                { result.Skipped++; continue; }
                e.Path = full;
                // Legacy entries are never deleted; LegacyCheck can only report Missing or
                // Unknown.
                Own o = e.State == "legacy" ? LegacyCheck(e, errs) : CheckAndDelete(e, m.Salt, key, errs, result);
                if (o == Own.Missing) result.Missing++;
                else if (o == Own.NotOurs) result.NotOurs++;
                else if (o == Own.Unknown) { result.Unknown++; keep.Add(e); }
                else if (o == Own.Deleted) result.Deleted++;
                else { result.Failed++; keep.Add(e); }
            }
            if (key != null) Array.Clear(key, 0, key.Length);

            // 남은 항목만 표식에 다시 쓴다(남은 것이 없으면 표식을 지운다).
            try { m.Items = keep; WriteMarker(m); if (keep.Count == 0) paths = null; }
            catch (Exception ex) { result.Failed++; errs.Add("표식 갱신 " + ex.GetType().Name); }
            result.Errors = string.Join(",", new List<string>(errs).ToArray());
            return result;
            }
        }

        // 이전 형식 표식: 소유를 알 방법이 없으므로 확인만 한다. 그대로 지우면 안 된다.
        private static Own LegacyCheck(Entry e, HashSet<string> errs)
        {
            string err;
            PState pr = Probe(e.Path, out err);
            if (pr == PState.Missing) return Own.Missing;
            if (pr == PState.Error) { errs.Add("접근 " + err); return Own.Unknown; }
            // An existing legacy file always stays Unknown, keeping its entry and Pending true.
            return Own.Unknown;
        }

        /// <summary>
        /// The order is: stop the keeper, then call engineStop only if that succeeded, then clean
        /// only if the marker is pending. Any unconfirmed step gives a Deferred result, and the
        /// marker stays untouched.
        /// </summary>
        public static Result CloseAndCleanup(string why, Func<bool> engineStop)
        {
            bool stopped = StopKeep();
            // 재작성 보호 장치가 살아 있는 동안 파일을 지우면 정리가 지운 파일을 보호 장치가 다시 만든다.
            bool closed = stopped && engineStop != null && engineStop();
            Result result = !stopped || !closed
                ? new Result { Deferred = true, DeferReason = !stopped ? "재작성 정지를 확인하지 못함" : "엔진 종료를 확인하지 못함" }
                : (Pending ? Cleanup() : new Result());

            // Logs whenever something was deferred, listed or left unclean; a quiet run with no
            // marker writes nothing.
            if (result.Deferred || result.Listed > 0 || !result.Clean)
                SessionLog.Write("인증 피어 파일 정리(" + why + "): " + result + (result.Clean ? "" : " → 표식 보존, 다음 정리에서 다시 시도, 그동안 새 상담 막음"));
            return result;
        }
    }
}
