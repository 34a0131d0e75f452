using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace QuareVik
{
    static class RdConfig
    {
        // 테스트 전용: 실제 경로 대신 이 폴더를 사용(실사용 코드는 null)
        internal static string TestDir;

        static string ConfigDir
        {
            get
            {
                return TestDir ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "config");
            }
        }

        // 설정 파일 존재 여부 판별 — 접근 실패는 예외(파일 없음과 혼동 금지, PeerAuth.Probe)
        static PeerAuth.PState ProbeOrThrow(string path, string what)
        {
            string err;
            var s = PeerAuth.Probe(path, out err);
            if (s == PeerAuth.PState.Error)
                throw new StateException(what + " 확인 실패(" + err + ")");
            return s;
        }

        // 참인 없음(Absent)만 성공으로 인정한 삭제 검증
        static void DeleteVerified(string path, string what)
        {
            if (ProbeOrThrow(path, what) == PeerAuth.PState.Exists) File.Delete(path);
            if (ProbeOrThrow(path, what) != PeerAuth.PState.Absent)
                throw new StateException(what + " 삭제 확인 실패");
        }

        // 오류 메시지: IO 예외의 경로를 그대로 싣지 않고 성격만 — 내부 백업 경로 노출 방지, 예외 타입은 진단용으로 남김
        static string Describe(string step, Exception ex)
        {
            if (ex is StateException || ex is InvalidDataException || ex is InvalidOperationException)
                return ex.Message;
            return step + " 실패(" + ex.GetType().Name + ")";
        }

        // 설정 표식 상태를 진짜 이름으로 — 조회 실패를 "표식 없음(None)"으로 뭉개지 않는다
        public enum MState { None, Present, Unknown }

        public static MState MarkerState(out string err)
        {
            string e1, e2;
            var s1 = PeerAuth.Probe(MarkerFile, out e1);
            var s2 = PeerAuth.Probe(MarkerTemp, out e2);
            err = null;
            if (s1 == PeerAuth.PState.Error) { err = "설정 표식 확인 실패(" + e1 + ")"; return MState.Unknown; }
            if (s2 == PeerAuth.PState.Error) { err = "설정 임시 표식 확인 실패(" + e2 + ")"; return MState.Unknown; }
            if (s1 != PeerAuth.PState.Exists && s2 != PeerAuth.PState.Exists) return MState.None;
            return MState.Present;
        }

        static string OptionsFile { get { return Path.Combine(ConfigDir, "RustDesk2.toml"); } }
        static string BackupFile { get { return OptionsFile + ".jk-backup"; } }
        static string IdFile { get { return Path.Combine(ConfigDir, "RustDesk.toml"); } }
        static string IdBackupFile { get { return IdFile + ".jk-backup"; } }
        static string MarkerFile { get { return Path.Combine(ConfigDir, "jk-remote-active.txt"); } }
        static string MarkerTemp { get { return MarkerFile + ".tmp"; } }
        // 수정한 적 있음 = 설정 표식이 존재함. 조회 실패는 존재로 취급 — 비밀번호가 디스크에 남을 수 있으니 안전한 쪽
        public static bool MarkerPresent { get { string e; return MarkerState(out e) != MState.None; } }

        sealed class Marker
        {
            public string Backup;     // "1" 백업 있음(원본 복구) / "0" 원본 없었음(삭제 복구)
            public string IdBackup;   // "-" ID 파일 건드리지 않음, "1" 백업 있음, "0" 원본 없었음
            public string Hash;       // ver=5: 원본·백업 무결성(SHA-256)
            public string IdHash;
            public List<KeyValuePair<int, long>> Pids = new List<KeyValuePair<int, long>>();
        }

        // 이전 실행이 남긴 표식 읽기 — 손상이면 예외(정리·백업 보존)
        static Marker ReadMarker()
        {
            if (ProbeOrThrow(MarkerFile, "표식") == PeerAuth.PState.Absent) return null;
            string[] lines;
            try { lines = File.ReadAllLines(MarkerFile); }
            catch (Exception ex) { throw new StateException("설정 표식 읽기 실패(" + ex.GetType().Name + ")"); }
            var kv = new Dictionary<string, string>();
            foreach (var line in lines)
            {
                int i = line.IndexOf('=');
                if (i > 0) kv[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            var m = new Marker();
            string v;
            if (!kv.TryGetValue("backup", out m.Backup) || (m.Backup != "0" && m.Backup != "1"))
                throw new InvalidDataException("표식 파일의 backup 값이 올바르지 않습니다.");
            // ver 있는 표식은 idbackup·pids 줄이 모두 있어야 한다 — idbackup "-"도 정상
            if (kv.TryGetValue("ver", out v))
            {
                if (v != "4" && v != "5") throw new InvalidDataException("알 수 없는 표식 버전: " + v);
                if (!kv.TryGetValue("idbackup", out m.IdBackup) ||
                    (m.IdBackup != "-" && m.IdBackup != "0" && m.IdBackup != "1"))
                    throw new InvalidDataException("표식 파일의 idbackup 값이 올바르지 않습니다.");
                if (!kv.ContainsKey("pids")) throw new InvalidDataException("표식 파일에 pids 줄이 없습니다.");
                if (v == "5")
                {
                    kv.TryGetValue("hash", out m.Hash);
                    kv.TryGetValue("idhash", out m.IdHash);
                    // 기록한 백업에는 기록한 해시가 반드시 있어야 한다 — 파일만 있고 해시가 없으면 무결성 판정 불가
                    if (m.Backup == "1" && !IsSha(m.Hash))
                        throw new InvalidDataException("표식 파일의 hash 값이 올바르지 않습니다.");
                    if (m.IdBackup == "1" && !IsSha(m.IdHash))
                        throw new InvalidDataException("표식 파일의 idhash 값이 올바르지 않습니다.");
                }
            }
            else
            {
                // 구 표식(ver 없음): idbackup 줄이 없거나 올바르지 않으면 실제 백업 파일 존재로 판정한다
                kv.TryGetValue("idbackup", out m.IdBackup);
                if (m.IdBackup != "-" && m.IdBackup != "0" && m.IdBackup != "1")
                    m.IdBackup = (ProbeOrThrow(IdBackupFile, "백업") == PeerAuth.PState.Exists) ? "1" : "-";
            }
            if (kv.TryGetValue("pids", out v))
                foreach (var p in v.Split(','))
                {
                    var t = p.Trim();
                    if (t.Length == 0) continue;
                    var pair = t.Split('@');
                    int pid; long st = 0;
                    if (!int.TryParse(pair[0], out pid)) continue;
                    if (pair.Length > 1) long.TryParse(pair[1], out st);
                    m.Pids.Add(new KeyValuePair<int, long>(pid, st));
                }
            return m;
        }

        // SHA-256 16진 대문자 64자 형식인지
        static bool IsSha(string s) { return s != null && Regex.IsMatch(s, "^[0-9A-F]{64}$"); }

        static void WriteMarker(Marker m, List<KeyValuePair<int, long>> owned)
        {
            var sb = new StringBuilder();
            sb.Append("ver=5\nbackup=").Append(m.Backup).Append("\nidbackup=").Append(m.IdBackup);
            if (m.Backup == "1") sb.Append("\nhash=").Append(m.Hash);
            if (m.IdBackup == "1") sb.Append("\nidhash=").Append(m.IdHash);
            sb.Append("\npids=");
            for (int i = 0; i < owned.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(owned[i].Key).Append('@').Append(owned[i].Value);
            }
            sb.Append('\n');
            // jk-remote-active는 복구의 단일 진실 — 이 파일만은 유실/부분 쓰기 금지
            // 임시본 쓰기→내용까지 내려간(Flush true) 뒤 원자적 단일 명령으로 교체 — 표식 유실 창 없음
            var data = new UTF8Encoding(false).GetBytes(sb.ToString());
            var prev = ProbeOrThrow(MarkerFile, "표식"); // 조회 실패는 "없음"으로 뭉개지 않는다
            ProbeOrThrow(MarkerTemp, "표식 임시"); // 임시본 자리 접근 확인(실패면 예외)
            try
            {
                using (var fs = new FileStream(MarkerTemp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(data, 0, data.Length);
                    fs.Flush(true);
                }
            }
            catch (Exception ex) { throw new StateException("설정 임시 표식 쓰기 실패(" + ex.GetType().Name + ")"); }
            try
            {
                if (prev == PeerAuth.PState.Exists) File.Replace(MarkerTemp, MarkerFile, null); // 원본 표식 갱신: ReplaceFile 단일 원자 교체
                else File.Move(MarkerTemp, MarkerFile); // 첫 표식: MoveFile 단일 원자 승격
            }
            // 실패는 호출부가 다루도록 올림 — Apply는 예외로 멈춰 백업을 보존하고, 주기 갱신은 삼키고 이어 실행
            catch (Exception ex) { throw new StateException("설정 표식 교체 실패(" + ex.GetType().Name + ")"); }
        }

        // 세션 시작 때 — 설정이 우리 것인지 확인, 아니면 예외(세션 설정이 원본을 덮지 않게)
        public static void CheckSessionMarker()
        {
            ProbeOrThrow(MarkerTemp, "표식 임시"); // 임시 표식 접근 확인
            if (ProbeOrThrow(MarkerFile, "표식") != PeerAuth.PState.Exists)
                throw new StateException("설정 표식 없음");
            var m = ReadMarker();
            if (m == null)
                throw new StateException("설정 표식 없음");
            // ID 파일 관리 기록("0"/"1")이 있어야 세션 인증 설정을 쓸 수 있다
            if (m.IdBackup != "0" && m.IdBackup != "1")
                throw new StateException("설정 표식에 RustDesk.toml 관리 기록 없음");
        }

        // 이전 실행이 남긴 제품 엔진 PID(시작 시각 고정) — 앱 크래시 시 여기서 회수
        public static List<KeyValuePair<int, long>> LeftoverPids()
        {
            try
            {
                var m = ReadMarker();
                return m == null ? new List<KeyValuePair<int, long>>() : m.Pids;
            }
            catch (Exception) { return new List<KeyValuePair<int, long>>(); }
        }

        // 이번에 쓸 백업 자리 정리 — 도중에 끊겼던 이전 실행의 백업은 지우지 않고
        // 옆으로 비켜둔다: 삭제 대신 이름 변경만(최후 복구 경로 보존)
        static void SetAsideStale(string backup, string what)
        {
            if (ProbeOrThrow(backup, what) == PeerAuth.PState.Exists)
                File.Move(backup, backup + "-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
        }

        // options 전체를 대체 — 원본은 해시 확인한 백업으로 보존.
        // 표식 상태를 못 읽으면 복구·새 설정 쓰기를 하지 않는다
        public static void Apply(IDictionary<string, string> options)
        {
            string step = "설정 적용 준비";
            try
            {
                Directory.CreateDirectory(ConfigDir);
                string err;
                var ms = MarkerState(out err);
                if (ms == MState.Unknown)
                    // 표식 상태 불명 — 복구 안 함(원본에 백업을 덮을 수 있음), 새 설정도 붙이지 않는다
                    throw new InvalidOperationException(err + " - 복구·새 설정 쓰기를 하지 않습니다");
                if (ms == MState.Present)
                {
                    // 이전 실행이 정상 복구되지 않았으면 먼저 복구한다 — 실패하면 중단(원본 보존)
                    string e = Restore();
                    if (e != null) throw new InvalidOperationException("이전 설정 복구 실패: " + e);
                    // 복구 뒤 표식 정리 재확인 — 불완전 복구를 새 설정 쓰기 전에 잡는다
                    if (MarkerState(out err) != MState.None)
                        throw new InvalidOperationException("이전 설정 표식 정리 확인 실패" + (err != null ? ": " + err : ""));
                }
                SetAsideStale(BackupFile, "RustDesk2.toml 백업");
                step = "RustDesk2.toml 백업";
                var m = new Marker();
                m.IdBackup = "-"; // ID 파일은 세션 전까지 손대지 않음 — 종료 시 RustDesk.toml 복구를 막는 기록
                var active = ProbeOrThrow(OptionsFile, "RustDesk2.toml");
                if (active == PeerAuth.PState.Exists)
                {
                    m.Backup = "1";
                    m.Hash = Engine.Sha256OfFile(OptionsFile);
                    File.Copy(OptionsFile, BackupFile, false);
                    if (Engine.Sha256OfFile(BackupFile) != m.Hash) // 백업 무결성 — 복구는 항상 확인된 원본만
                        throw new StateException("RustDesk2.toml 백업 확인 실패");
                }
                else
                {
                    m.Backup = "0"; // 원본이 없었다 — 종료 시 우리가 쓴 파일을 삭제해 원상복구
                }
                step = "설정 표식 쓰기";
                WriteMarker(m, new List<KeyValuePair<int, long>>());
                step = "RustDesk2.toml 쓰기";
                var sb = new StringBuilder();
                sb.Append("[options]\n");
                foreach (var kv in options)
                    sb.Append(kv.Key).Append(" = '").Append(kv.Value).Append("'\n");
                File.WriteAllText(OptionsFile, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // 원본·백업·표식은 그대로 보존(제자리) — 종료 시 표식 기준으로 복구됨
                var msg = Describe(step, ex);
                SessionLog.Write("설정 적용 중단: " + msg + " (설정 원본·백업·표식 보존)");
                throw new InvalidOperationException(msg, ex);
            }
        }

        // RustDesk.toml이 새 세션 ID를 id로 쓰도록 주입 — 기존 파일은 백업 후 교체, 원복은 복구 경로가 담당
        public static string InjectSessionId()
        {
            string step = "세션 ID 준비";
            try
            {
                var m = ReadMarker();
                if (m == null) throw new InvalidOperationException("설정 표식이 없습니다(Apply 먼저 호출).");
                SetAsideStale(IdBackupFile, "RustDesk.toml 백업");
                bool had = ProbeOrThrow(IdFile, "RustDesk.toml") == PeerAuth.PState.Exists;
                m.IdBackup = had ? "1" : "0";
                step = "RustDesk.toml 확인";
                if (had) m.IdHash = Engine.Sha256OfFile(IdFile);
                step = "설정 표식 쓰기";
                WriteMarker(m, m.Pids); // 파일을 옮기기 전에 기록 — 중간에 끊겨도 표식 기준으로 복구
                step = "RustDesk.toml 백업";
                if (had)
                {
                    File.Move(IdFile, IdBackupFile);
                    if (Engine.Sha256OfFile(IdBackupFile) != m.IdHash)
                        throw new StateException("RustDesk.toml 백업 확인 실패");
                }
                step = "RustDesk.toml 쓰기";
                var id = NewSessionId();
                File.WriteAllText(IdFile, "id = '" + id + "'\n", new UTF8Encoding(false));
                return id;
            }
            catch (Exception ex)
            {
                var msg = Describe(step, ex);
                SessionLog.Write("세션 ID 적용 중단: " + msg + " (설정 원본·백업·표식 보존)");
                throw new InvalidOperationException(msg, ex);
            }
        }

        // 새 세션 ID를 만든다 — 10자리 숫자
        static string NewSessionId()
        {
            var b = new byte[4];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(b);
            var n = BitConverter.ToUInt32(b, 0) % 1000000000u;
            return (1000000000u + n).ToString();
        }

        // 적용 실패 로그 억제용 — 매초 갱신에서 같은 실패를 반복 기록하지 않는다
        internal static bool LastUpdateFailed { get { return lastUpdateErr != null; } }
        static string lastUpdateErr;

        // 지금 소유 PID를 표식에 반영 — 손상된 표식이면 Restore 경로로 흘리지 않는다(이중 조작 방지)
        // 갱신은 표식(ver=5) 쓰기만 — 설정 파일은 건드리지 않는다
        // 목록이 같으면 쓰지 않는다. 같은 실패 로그는 한 번만(LastUpdateFailed)
        public static void UpdatePids(List<KeyValuePair<int, long>> owned)
        {
            string step = "설정 표식 읽기";
            try
            {
                var m = ReadMarker(); // 표식 없음·손상은 예외
                if (m == null) throw new StateException("설정 표식 없음");
                bool changed = true;
                if (m.Pids.Count == owned.Count)
                {
                    bool same = true;
                    for (int i = 0; i < owned.Count && same; i++)
                        same = m.Pids.Contains(owned[i]);
                    if (same) changed = false; // 목록 변화 없음 = 표식 쓰기 없음
                }
                // 회복: 이전 실패 뒤 처음 쓰기 성공 알림
                bool wasFailing = lastUpdateErr != null;
                if (wasFailing) changed = true; // 회복 시 목록 불변 스킵으로 감추지 않는다 — 쓰기 1회 투자
                if (!changed) return;
                step = "설정 표식 갱신";
                WriteMarker(m, owned);
                if (wasFailing)
                {
                    SessionLog.Write("설정 표식 갱신 회복(임시본 쓰기·교체 성공, 프로세스 목록 " + owned.Count + "개 기록)");
                    lastUpdateErr = null;
                }
            }
            catch (Exception ex)
            {
                var msg = Describe(step, ex);
                if (msg != lastUpdateErr)
                {
                    string pe;
                    var ps = PeerAuth.Probe(MarkerTemp, out pe);
                    SessionLog.Write("설정 표식 갱신 실패: " + msg +
                        " (기존 표식·백업 보존, 임시본 " + (ps == PeerAuth.PState.Exists ? "남음" : ps == PeerAuth.PState.Absent ? "없음" : "확인 실패") + ", 다음 갱신 때 다시 시도)");
                    lastUpdateErr = msg;
                }
            }
        }

        // 원본 복구 — 표식이 가리키는 파일 하나씩
        // 성공하면 표식 삭제, 실패하면 표식·남은 백업을 보존해 다음 실행에 재시도
        public static string Restore()
        {
            string step = "설정 표식 확인";
            bool markerFound = false; // 표식 본체 확인 여부 — 실패 꼬리말 분기
            try
            {
                var ps = ProbeOrThrow(MarkerFile, "표식");
                var pt = ProbeOrThrow(MarkerTemp, "표식 임시");
                if (ps == PeerAuth.PState.Absent)
                {
                    // 본체 없이 임시본만 떠다님 = 이전 실행의 쓰기가 교체 직전에 끊긴 것. 정리하고 조용히 종료(본체 없음
                    // = 설정 원본 위험 없음)
                    if (pt == PeerAuth.PState.Absent) return null;
                    step = "설정 임시 표식 정리";
                    DeleteVerified(MarkerTemp, "설정 임시 표식");
                    SessionLog.Write("설정 임시 표식만 남아 정리함(본체 없음, 설정 파일 변경 없음)");
                    return null;
                }
                markerFound = true;
                step = "설정 표식 읽기";
                var m = ReadMarker();
                if (m == null) throw new StateException("설정 표식이 확인 중에 사라짐");
                step = "RustDesk2.toml 복구";
                RestoreOne(m.Backup, OptionsFile, BackupFile, m.Hash, "RustDesk2.toml");
                step = "RustDesk.toml 복구";
                RestoreOne(m.IdBackup, IdFile, IdBackupFile, m.IdHash, "RustDesk.toml");
                step = "설정 표식 정리";
                DeleteVerified(MarkerTemp, "설정 임시 표식"); // 본체보다 먼저 — 둘 다 없음이어야 기능 재개
                DeleteVerified(MarkerFile, "설정 표식");
                SessionLog.Write("설정 복구 완료(표식 기준: backup=" + m.Backup + ", idbackup=" + m.IdBackup + ")");
                return null;
            }
            catch (Exception ex)
            {
                var msg = Describe(step, ex);
                SessionLog.Write("설정 복구 실패: " + msg + (markerFound ? " (표식·남은 백업 보존, 접근 회복 뒤 다시 복구)" : " (표식 상태 미확인, 복구·새 설정 쓰기 안 함)"));
                return msg;
            }
        }

        // 확인된 원본만 복구, 확인 안 되면 예외 — 표식·백업 보존
        static void RestoreOne(string flag, string file, string backup, string hash, string name)
        {
            if (flag == "1")
            {
                if (ProbeOrThrow(backup, name + " 백업") == PeerAuth.PState.Exists)
                {
                    if (IsSha(hash) && Engine.Sha256OfFile(backup) != hash) // 무결성: 기록한 해시와 다르면 예외 — 표식/백업 보존, 다음 실행 재시도
                        throw new StateException(name + " 백업이 원본 기록과 다릅니다(원본 확인 실패).");
                    ProbeOrThrow(file, name); // 덮을 제자리 경로 접근 확인
                    File.Copy(backup, file, true);
                    if (IsSha(hash) && Engine.Sha256OfFile(file) != hash) // 복원 검증: 결과가 기록한 원본과 다르면 예외
                        throw new StateException(name + " 복구 결과가 원본과 다릅니다.");
                    DeleteVerified(backup, name + " 백업");
                }
                else
                {
                    var current = ProbeOrThrow(file, name);
                    if (!IsSha(hash) || current != PeerAuth.PState.Exists || Engine.Sha256OfFile(file) != hash)
                    {
                        // 확정 원본이 디스크에도 없음 — 표식·백업 보존, 다음 실행에서 다시 시도
                        throw new StateException(name + " 백업이 없고 현재 파일도 원본과 확인되지 않습니다(원본 확인 실패).");
                    }
                }
            }
            else if (flag == "0")
            {
                DeleteVerified(file, name); // 원본이 없었음 — 적용 때 쓴 파일을 삭제해 원상복구
            }
            // "-" / 구 표식: 손대지 않음 — 이 실행이 ID 파일을 건드리지 않았는데 지우면 고객의 ID 파일이 사라진다
        }

        // 1차 세션 전용 — 상담원 엔진 ID 하나만 허용(id-whitelist)하고 고정 비밀번호 승인으로 설정,
        // 엔진 저장 형식의 비밀번호·salt를 RustDesk.toml 앞에 기록
        // agentRdId: 이 세션의 상담원 엔진 9~10자리 RustDesk ID
        public static void WriteSessionAuth(IDictionary<string, string> options, string agentRdId, string password, string salt)
        {
            if (!Regex.IsMatch(agentRdId ?? "", @"^\d{9,10}$")) throw new ArgumentException("상담원 엔진 ID 형식");
            if (!Regex.IsMatch(password ?? "", @"^01[A-Za-z0-9+/]+=*$")) throw new ArgumentException("비밀번호 저장 형식");
            if (!Regex.IsMatch(salt ?? "", @"^[A-Za-z0-9]{16,64}$")) throw new ArgumentException("salt 형식");
            string step = "승인 전 설정 표식 확인";
            try
            {
                // 표식 없이 설정을 쓰면 종료 때 원본으로 되돌릴 근거가 없다
                CheckSessionMarker();
                step = "RustDesk.toml 읽기";
                if (ProbeOrThrow(IdFile, "RustDesk.toml") != PeerAuth.PState.Exists) throw new StateException("RustDesk.toml 없음");
                var idlines = File.ReadAllLines(IdFile);
                step = "RustDesk2.toml 쓰기";
                var sb = new StringBuilder("[options]\n");
                foreach (var kv in options) // approve-mode·verification-method·id-whitelist는 빼고 우리 값을 마지막에 쓴다
                    if (kv.Key != "approve-mode" && kv.Key != "verification-method" && kv.Key != "id-whitelist")
                        sb.Append(kv.Key).Append(" = '").Append(kv.Value).Append("'\n");
                sb.Append("approve-mode = 'password'\nverification-method = 'use-permanent-password'\nid-whitelist = '").Append(agentRdId).Append("'\n");
                File.WriteAllText(OptionsFile, sb.ToString(), new UTF8Encoding(false));
                step = "RustDesk.toml 쓰기";
                var kept = new List<string>();
                foreach (var line in idlines)
                    if (!Regex.IsMatch(line, @"^\s*(password|salt)\s*=")) kept.Add(line);
                kept.Insert(0, "password = '" + password + "'");
                kept.Insert(0, "salt = '" + salt + "'");
                File.WriteAllText(IdFile, string.Join("\n", kept.ToArray()) + "\n", new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                var msg = Describe(step, ex);
                SessionLog.Write("승인 설정 쓰기 중단: " + msg +
                    (step == "승인 전 설정 표식 확인" || step == "RustDesk.toml 읽기"
                        ? " (설정 파일 쓰지 않음, 설정·백업·표식 보존)"
                        : " (표식·백업 보존, 종료·다음 시작 때 표식 기준 복구)"));
                throw new InvalidOperationException(msg, ex);
            }
        }

        // 1회차 전용 — 이 실행이 심은 허용목록·고정 비밀번호를 폐기해 재승인 차단
        // (기본 options로 되돌리고 RustDesk.toml의 password·salt 줄 삭제)
        public static void RevokeSessionAuth(IDictionary<string, string> baseOptions)
        {
            string step = "재승인 전 설정 표식 확인";
            try
            {
                CheckSessionMarker(); // 표식 없는 상태의 폐기 쓰기로 원본 설정을 구멍 내지 않는다
                step = "RustDesk.toml 읽기";
                if (ProbeOrThrow(IdFile, "RustDesk.toml") != PeerAuth.PState.Exists) throw new StateException("RustDesk.toml 없음");
                var idlines = File.ReadAllLines(IdFile);
                step = "RustDesk2.toml 쓰기";
                var sb = new StringBuilder("[options]\n");
                foreach (var kv in baseOptions) sb.Append(kv.Key).Append(" = '").Append(kv.Value).Append("'\n");
                File.WriteAllText(OptionsFile, sb.ToString(), new UTF8Encoding(false));
                step = "RustDesk.toml 쓰기";
                var kept = new List<string>();
                foreach (var line in idlines)
                    if (!Regex.IsMatch(line, @"^\s*(password|salt)\s*=")) kept.Add(line);
                File.WriteAllText(IdFile, string.Join("\n", kept.ToArray()) + "\n", new UTF8Encoding(false));
                SessionLog.Write("1회차 인증 설정 폐기(허용목록 0, password·salt 줄 삭제)");
            }
            catch (Exception ex)
            {
                var msg = Describe(step, ex);
                SessionLog.Write("1회차 인증 설정 폐기 중단: " + msg + " (표식·백업 보존, 종료 때 표식 기준 복구)");
                throw new InvalidOperationException(msg, ex);
            }
        }

        public static string FormatId(string id)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < id.Length; i++)
            {
                if (i > 0 && (id.Length - i) % 3 == 0) sb.Append(' ');
                sb.Append(id[i]);
            }
            return sb.ToString();
        }

        // 설정 상태 확인 실패 — "상태 모름" 성격의 예외
        internal sealed class StateException : IOException
        {
            public StateException(string m) : base(m) { }
        }
    }
}
