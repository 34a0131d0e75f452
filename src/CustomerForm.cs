/*
 * Runs the customer side of a remote-support session as a single always-on-top window driven by a
 * one-second timer. At load it checks the broker, writes a locked-down engine configuration,
 * starts the engine and waits for the engine's ID; the customer then asks for an agent by seat
 * number or by a code the broker issues. Pool threads query the engine ID and poll the broker, and
 * hand their results to the UI thread through a lock-guarded mailbox that OnTick drains. After the
 * broker reports a claim and the customer presses allow, the engine is stopped, rewritten with a
 * per-session whitelist and credential, restarted, and the broker is told it is ready. Any
 * anomaly, the end of the single connection, or a window close leads to Finish, which stops the
 * engine, restores the configuration and closes the broker request.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace QuareVik
{
    /// <summary>
    /// All state lives on the UI thread except the fields guarded by qGate and the volatile flags
    /// that pool threads set. Every exit path goes through Finish, which runs at most once.
    /// </summary>
    internal sealed class CustomerForm : Form
    {
        /// <summary>
        /// Limits counted against the one-second timer: ExpiryMinutes of idle waiting after the ID
        /// appears, PrepareSeconds for the ID to appear at all, and RecheckSeconds between ID
        /// re-queries. The rest are consecutive-miss limits for ID re-queries, the connection
        /// window and broker polls.
        /// </summary>
        const int ExpiryMinutes = 10, PrepareSeconds = 30, RecheckSeconds = 30, RecheckFailLimit = 2, CmGoneTicks = 2, PollFailLimit = 3;
        const int AgentCount = 7;
        /// <summary>
        /// GrantText is only a display string; the rights actually turned on come from
        /// SessionGrantKeys.
        /// </summary>
        internal const string GrantText = "화면 공유·마우스·키보드·클립보드·파일 전송·원격 재부팅";
        const int WM_QUERYENDSESSION = 0x0011, WM_ENDSESSION = 0x0016;
        /// <summary>
        /// Baseline engine options, written at load and written again by Reapprove. Every feature
        /// key listed here is off, and allowing grants rights only by flipping the SessionGrantKeys
        /// entries in a copy.
        /// </summary>
        static readonly Dictionary<string, string> Options = new Dictionary<string, string> {
            { "approve-mode", "password" },
            { "verification-method", "use-permanent-password" },
            { "id-whitelist", "0" },
            { "allow-only-conn-window-open", "Y" },
            { "enable-keyboard", "N" }, { "enable-clipboard", "N" }, { "enable-file-transfer", "N" },
            { "enable-audio", "N" }, { "enable-tunnel", "N" }, { "enable-remote-restart", "N" },
            { "enable-record-session", "N" }, { "enable-block-input", "N" }, { "enable-camera", "N" },
            { "enable-terminal", "N" }, { "enable-remote-printer", "N" },
            { "allow-remote-config-modification", "N" }, { "enable-lan-discovery", "N" },
            { "direct-server", "N" }, { "enable-privacy-mode", "N" },
            { "enable-check-update", "N" }, { "allow-auto-update", "N" }
        };
        /// <summary>
        /// Runs once before any instance exists, so both Options and every SessionOptions copy
        /// include whatever RdServer.AddTo adds.
        /// </summary>
        static CustomerForm() { RdServer.AddTo(Options); }

        internal static readonly string[] SessionGrantKeys = {
            "enable-keyboard", "enable-clipboard", "enable-file-transfer", "enable-remote-restart"
        };
        internal static readonly string[] SessionKeepOffKeys = { "enable-camera", "enable-audio" };

        /// <summary>
        /// Builds the option set for an allowed session from a fresh copy of Options, so the shared
        /// baseline is left untouched. It refuses to return a set in which camera or audio is
        /// anything but "N"; that exception reaches AllowAgent's catch and ends the session.
        /// </summary>
        internal static Dictionary<string, string> SessionOptions()
        {
            var o = new Dictionary<string, string>(Options);
            foreach (string k in SessionGrantKeys) o[k] = "Y";
            foreach (string k in SessionKeepOffKeys)
                if (o[k] != "N") throw new InvalidOperationException("카메라·오디오 설정 확인 실패");
            return o;
        }

        // controls
        readonly Label guideLabel, idLabel, statusLabel, noteLabel;
        readonly TableLayoutPanel agentGrid;
        readonly Button[] agentButtons = new Button[AgentCount];
        readonly Button primaryButton, codeButton, cancelButton, stopButton;
        /// <summary>
        /// Name of the screen Show last drew. Click handlers branch on it, and null forces the next
        /// Show to redraw everything.
        /// </summary>
        string uiState;
        readonly System.Windows.Forms.Timer copiedTimer = new System.Windows.Forms.Timer();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// sinceStart times the wait for an engine ID; sinceShown times the idle period after the
        /// ID appears.
        /// </summary>
        readonly Stopwatch sinceStart = new Stopwatch(), sinceShown = new Stopwatch();
        /// <summary>
        /// sawEngine keeps the gone-check from firing before the engine first appears. finished
        /// turns Finish and OnTick into no-ops after teardown.
        /// </summary>
        bool sawEngine, finished;
        int goneTicks;
        string enginePath, sessionId, shownId;
        /// <summary>
        /// requestSeen stops the idle expiry once a connection window or a logged open shows up
        /// after ready. cmSeen, cmGone and recheckFails count consecutive misses for the
        /// end-of-connection and ID checks.
        /// </summary>
        bool requestSeen, cmSeen;
        int cmGone, recheckFails;
        /// <summary>
        /// qGate guards the values written by pool threads (qResult, qSeq, pollResult, pollFresh,
        /// pollFor). OnTick compares qSeq with qSeen so each finished ID query is consumed once,
        /// even when its result is null.
        /// </summary>
        readonly object qGate = new object();
        int qSeq, qSeen;
        string qResult;
        /// <summary>
        /// Set on the UI thread and cleared by the worker, so at most one ID query runs at a time.
        /// </summary>
        volatile bool idQuerying;
        int tick;
        // request state (primitive fields)
        string mode;               // "button" | "code"
        int chosenAgent;
        /// <summary>
        /// reqId and pollToken identify the broker request and go with every status, event and
        /// close call. check is the number the customer reads out in button mode; code is the value
        /// shown in code mode.
        /// </summary>
        string reqId, pollToken, code, check;
        int expiresIn;
        readonly Stopwatch sinceReq = new Stopwatch();
        bool claimed;
        int claimedAgent;
        string claimedName;
        int pollFails;
        /// <summary>
        /// Same one-in-flight rule as idQuerying, applied to broker polls.
        /// </summary>
        volatile bool polling;
        Dictionary<string, object> pollResult;
        bool pollFresh;
        /// <summary>
        /// pollFor records which request a reply belongs to, so a reply that lands after a cancel
        /// or reset is discarded by HandlePoll.
        /// </summary>
        string pollFor;
        string agentRdId;
        /// <summary>
        /// allowing is set when the customer presses allow, and ready is set once the broker
        /// accepts the ready call. OnTick and Render treat allowing-but-not-ready as the engine
        /// restart phase.
        /// </summary>
        bool allowing, ready;
        /// <summary>
        /// Base64 form of the random secret made in AllowAgent. It lives only until the single
        /// ready post and is nulled on every path after that.
        /// </summary>
        string sessionPw;
        readonly Stopwatch sinceAllow = new Stopwatch();
        /// <summary>
        /// Approval round agreed with the broker: 0 before a claim, 1 after OnClaimed, 2 after
        /// Reapprove. SendEvent stays silent while it is below 1.
        /// </summary>
        int round;
        int eventSeq;
        bool startReported;
        bool reapproved, shuttingDown;
        /// <summary>
        /// Records that a shutdown query arrived; it only shapes the log line if the shutdown is
        /// then cancelled.
        /// </summary>
        volatile bool queryEndPending;

        public CustomerForm()
        {
            var panel = Brand.SetupForm(this, "BRANORIX 원격지원 (고객용) - 배포용 v32 / 엔진 1.5.3-jk22-npvf2", "원격지원 · 고객용");
            TopMost = true; // 상담원이 띄운 고객 허용 창이 원격 화면에서 가려지지 않게

            guideLabel = Brand.Text("", Brand.F(11), Brand.Ink);
            guideLabel.MinimumSize = new Size(Brand.ContentWidth, guideLabel.Font.Height * 3);
            guideLabel.MaximumSize = new Size(Brand.ContentWidth, 0);

            idLabel = Brand.Text("", Brand.F(22, FontStyle.Bold), Brand.Ink);
            idLabel.TextAlign = ContentAlignment.MiddleCenter;
            idLabel.BackColor = Brand.Panel;
            idLabel.Padding = new Padding(0, Brand.S(10), 0, Brand.S(10));

            statusLabel = Brand.Text("", Brand.F(10.5f), Brand.Muted);
            statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            statusLabel.MinimumSize = new Size(Brand.ContentWidth, statusLabel.Font.Height * 2);

            // 상담원 버튼 1~7번 (행당 4개)
            agentGrid = new TableLayoutPanel();
            agentGrid.ColumnCount = 4; agentGrid.RowCount = 2;
            agentGrid.AutoSize = true; agentGrid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            agentGrid.Margin = new Padding(0, 0, 0, Brand.S(4));
            // Each of the four columns gets a fixed quarter of the content width, and the buttons
            // are made 8 scaled units narrower to leave room for their right margin.
            int cellW = Brand.ContentWidth / 4;
            for (int c = 0; c < 4; c++) agentGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, cellW));
            for (int i = 0; i < AgentCount; i++)
            {
                // A per-iteration copy, so each click handler keeps its own seat number; capturing
                // i would give every button the value i has after the loop.
                int no = i + 1;
                Button bt = Brand.BigButton(no + "번", true, Brand.F(16, FontStyle.Bold));
                bt.Size = new Size(cellW - Brand.S(8), bt.Font.Height * 2 + Brand.S(8));
                bt.Margin = new Padding(0, Brand.S(4), Brand.S(8), Brand.S(4));
                bt.AccessibleName = no + "번 상담원";
                bt.Click += delegate { RequestAgent(no); };
                agentButtons[i] = bt;
                // Fills the grid row by row: index 4 (seat 5) goes to column 0 of row 1.
                agentGrid.Controls.Add(bt, i % 4, i / 4);
            }

            codeButton = Brand.BigButton("6자리 코드로 연결", false, Brand.F(12, FontStyle.Bold));
            codeButton.Height = codeButton.Font.Height * 2;
            codeButton.Click += delegate { RequestCode(); };

            primaryButton = Brand.BigButton("코드 복사", true, Brand.F(15, FontStyle.Bold));
            primaryButton.Click += delegate
            {
                // One button serves two screens: it allows on the approval screen and copies in
                // code mode.
                if (uiState == "허용대기") AllowAgent(); else CopyCode();
            };
            cancelButton = Brand.BigButton("취소하고 다시 선택", false, Brand.F(12, FontStyle.Bold));
            cancelButton.Height = cancelButton.Font.Height * 2;
            cancelButton.Click += delegate
            {
                // On the approval screen this is the decline button, which ends the whole session;
                // on other screens it only abandons the pending request.
                if (uiState == "허용대기") DeclineAgent(); else CancelRequest("고객 취소");
            };
            noteLabel = Brand.Text("", Brand.F(10.5f, FontStyle.Bold), Brand.Danger);

            // default focus on the top-left agent button; stop deliberately not tab-reachable as a first focus; Esc never kills.
            stopButton = Brand.StopButton("지원 종료 (즉시 연결 끊기)", Brand.F(13, FontStyle.Bold));
            // Finish runs first with the customer reason. The Close that follows raises
            // FormClosing, whose own Finish call then returns at once.
            stopButton.Click += delegate { Finish("고객이 종료했습니다."); Close(); };
            stopButton.TabStop = false;
            Label footer = Brand.Text(Brand.FooterText(), Brand.F(8.5f), Brand.Muted);
            footer.Margin = new Padding(0, Brand.S(4), 0, 0);

            panel.Controls.Add(guideLabel);
            panel.Controls.Add(idLabel);
            panel.Controls.Add(statusLabel);
            panel.Controls.Add(agentGrid);
            panel.Controls.Add(codeButton);
            panel.Controls.Add(primaryButton);
            panel.Controls.Add(cancelButton);
            panel.Controls.Add(noteLabel);
            panel.Controls.Add(stopButton);
            panel.Controls.Add(footer);
            LinkLabel ossLink = OssNotice.MakeLink(this);
            panel.Controls.Add(ossLink);
            Brand.EnableFit(this, panel, stopButton, footer, ossLink);
            // Starts on the preparation screen, so uiState is set before the timer first renders.
            ShowPrep(false);

            copiedTimer.Interval = 2000;
            // Restores the copy caption two seconds after a copy, unless the screen has meanwhile
            // moved past the code state.
            copiedTimer.Tick += delegate { copiedTimer.Stop(); if (uiState == "코드") primaryButton.Text = "코드 복사"; };
            timer.Interval = 1000;
            timer.Tick += OnTick;
            Load += OnLoad;
            // Every close path, including one driven by shutdown, reaches Finish here; if an
            // earlier Finish already ran, this call does nothing.
            FormClosing += delegate(object s, FormClosingEventArgs e) { Finish(e.CloseReason == CloseReason.WindowsShutDown ? "Windows 종료·재부팅 확정(세션·권한 폐기)" : "창 닫힘"); };
        }

        /// <summary>
        /// The startup check and the broker ping run before any engine or configuration change. A
        /// refusal at either point closes with finished already true, so Finish has nothing to
        /// undo. After that, the configuration is applied before the engine starts, the connection
        /// log is reset before the engine can write to it, and the timer starts last.
        /// </summary>
        void OnLoad(object sender, EventArgs e)
        {
            string blocked = Startup.Prepare();
            if (blocked != null) { MessageBox.Show(this, blocked, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); finished = true; Close(); return; }
            var pre = Broker.Post("/v1/customer/ping", null);
            if (!Broker.IsOk(pre))
            {
                // Separates a broker that rejects this client version from every other failure,
                // including no reply at all.
                bool oldVer = Broker.S(pre, "error") == "upgrade_required";
                SessionLog.Write("고객용 시작 안 함: " + (oldVer ? "서버가 이 버전을 받지 않음" : "상담 서버 안전 연결 실패(연결·TLS·인증서)") + " " + Broker.Url);
                MessageBox.Show(this, oldVer ? "이 원격지원 프로그램은 이전 버전입니다.\nBRANORIX 상담원에게 새 프로그램을 받아 실행해 주세요." : "BRANORIX 상담 서버에 안전하게 연결할 수 없어 원격지원을 시작하지 않습니다.\n인터넷 연결을 확인하거나 상담원에게 알려 주세요.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                finished = true; Close(); return;
            }
            try
            {
                enginePath = Engine.EnsureExtracted();
                RdConfig.Apply(Options);
                sessionId = RdConfig.InjectSessionId();
                ConnLog.Reset(false);
                EngineWindow.Start();
                Engine.Start(enginePath, "");
                ConnLog.StartWatch();
                sinceStart.Start();
                SessionLog.Write("고객용 시작: 세션 번호 " + sessionId + ", 중계 서버 " + Broker.Url);
                // The timer starts only after every step above succeeded; a throw skips it and
                // goes straight to Finish.
                timer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "시작 실패: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Finish("시작 실패"); Close();
            }
        }

        /// <summary>
        /// Runs Engine.QueryId on a pool thread with a copy of enginePath, then publishes the
        /// result under qGate with a sequence bump. idQuerying is cleared in finally, whatever the
        /// query does.
        /// </summary>
        void QueryAsync()
        {
            idQuerying = true;
            string path = enginePath;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string id;
                try
                {
                    id = Engine.QueryId(path);
                    lock (qGate) { qResult = id; qSeq++; }
                }
                finally { idQuerying = false; }
            });
        }

        /// <summary>
        /// Skips when a poll is already running or there is no request. The finally publishes the
        /// reply even when it is null, tagged with the request it was made for, and HandlePoll
        /// counts a null as a failed poll.
        /// </summary>
        void PollAsync()
        {
            if (polling || reqId == null) return;
            polling = true;
            string id = reqId, tok = pollToken;   // copies; never touch fields from the worker
            ThreadPool.QueueUserWorkItem(delegate
            {
                Dictionary<string, object> r = null;
                try { r = Broker.Post("/v1/customer/status", Broker.Body("req_id", id, "poll_token", tok)); }
                finally { lock (qGate) { pollResult = r; pollFresh = true; pollFor = id; } polling = false; }
            });
        }

        /// <summary>
        /// Runs once a second on the UI thread. Each check may end the session and return, so later
        /// steps never run on a finished form. The second-connection flag is checked first, before
        /// anything can render or post.
        /// </summary>
        void OnTick(object sender, EventArgs e)
        {
            if (finished) return;
            tick++;
            if (ConnLog.SecondRequest) { SendEvent("second_connection"); EndSession("추가 연결 요청", SecondMessage()); return; }
            var alive = Owned.AliveWithStart();
            RdConfig.UpdatePids(alive);
            bool running = alive.Count > 0;
            if (running) { sawEngine = true; goneTicks = 0; }
            else if (sawEngine && ++goneTicks >= 3) { EndSession("원격 프로그램 창이 닫혀 종료했습니다.", null); return; }
            // Ten minutes after the ID appears with no claim and no seen connection, the session
            // ends. Time spent with a pending but unclaimed request still counts toward this
            // limit.
            if (shownId != null && !requestSeen && !claimed && sinceShown.Elapsed >= TimeSpan.FromMinutes(ExpiryMinutes))
            { EndSession("대기 시간 만료", "상담원 연결 없이 " + ExpiryMinutes + "분이 지나 원격지원을 종료했습니다.\n다시 지원받으려면 프로그램을 다시 실행해 주세요."); return; }
            // If no ID has appeared 30 seconds after start, the engine is treated as not ready.
            if (shownId == null && sinceStart.Elapsed >= TimeSpan.FromSeconds(PrepareSeconds))
            { EndSession("번호 준비 실패", "원격 연결을 준비하지 못해 원격지원을 종료했습니다.\n인터넷 연결을 확인한 뒤 다시 실행해 주세요."); return; }

            string id = null; bool fresh = false;
            // Takes the latest finished query only if its sequence number differs from the last
            // one consumed.
            lock (qGate) { if (qSeq != qSeen) { qSeen = qSeq; id = qResult; fresh = true; } }
            if (fresh)
            {
                // The first non-null ID becomes shownId and starts the idle clock. After that, a
                // null result counts toward RecheckFailLimit (two in a row end the session), a
                // different ID ends the session at once, and a matching ID resets the count.
                if (shownId == null)
                {
                    if (id != null)
                    {
                        shownId = id; sinceShown.Start();
                        SessionLog.Write("고객용 원격 준비 완료(번호는 화면에 표시하지 않음)" + (shownId != sessionId ? "(서버가 바꾼 번호)" : ""));
                    }
                }
                else if (id == null)
                { if (++recheckFails >= RecheckFailLimit) { EndSession("번호 재확인 실패", "원격 프로그램 상태를 확인할 수 없어 안전을 위해 원격지원을 종료했습니다."); return; } }
                else { if (id != shownId) { EndSession("접속번호 변경 감지", "원격 프로그램의 접속번호가 바뀌어 안전을 위해 원격지원을 종료했습니다."); return; } recheckFails = 0; }
            }
            // Queries every 3 ticks while waiting for the first ID and every 30 ticks afterwards,
            // and only while the engine runs and no query is in flight. For example, tick 90
            // triggers a recheck and tick 91 does not.
            int recheck = shownId == null ? 3 : RecheckSeconds;
            if (running && !idQuerying && tick % recheck == 0) QueryAsync();

            if (!HandlePoll()) return;                    // ended synchronously
            // A new poll goes out every second tick, so broker replies are consumed at most every
            // two seconds.
            if (reqId != null && tick % 2 == 0) PollAsync();

            if (allowing && !ready)
            {
                // During the restart phase, an engine that is not running five seconds after the
                // restart ends the session.
                if (!running && sinceAllow.Elapsed > TimeSpan.FromSeconds(5))
                { EndSession("엔진 재시작 실패", "원격 연결을 준비하지 못해 원격지원을 종료했습니다.\n다시 실행해 주세요."); return; }
                // Reports ready as soon as the connection log shows the engine registered, or
                // after 15 seconds regardless. The one-time proof is sent with it and cleared
                // whatever the reply. Only an accepted reply sets ready and arms the connection
                // log.
                if (ConnLog.Registered || sinceAllow.Elapsed > TimeSpan.FromSeconds(15))
                {
                    var rd = Broker.Post("/v1/customer/ready", Broker.Body("req_id", reqId, "poll_token", pollToken, "round", round, "session_proof", sessionPw));
                    sessionPw = null;
                    if (!Broker.IsOk(rd))
                    { EndSession("준비 알림 실패", "상담 서버에 준비를 알리지 못해 원격지원을 종료했습니다.\n다시 실행해 주세요."); return; }
                    ready = true;
                    ConnLog.Armed = true;
                    SessionLog.Write("고객용 준비 알림: 엔진 재시작 후 " + sinceAllow.ElapsedMilliseconds + "ms, 등록 줄 " + (ConnLog.Registered ? "확인" : "없음(15초 경과)"));
                }
            }

            // Repeated after the ready step, so a second request flagged during this tick ends the
            // session before session_start can be reported.
            if (ConnLog.SecondRequest) { SendEvent("second_connection"); EndSession("추가 연결 요청", SecondMessage()); return; }
            // session_start is reported once, at the first authorized connection after ready.
            if (ready && !startReported && ConnLog.AuthorizedCount > 0)
            { startReported = true; SendEvent("session_start"); }
            bool cmOpenWin = Proc.ConnectionManagerRunning();
            int openLoggedC = ConnLog.OpenedCount;
            // Before ready, any open connection window is a request the customer has not yet
            // allowed, so the session ends. After ready, the session ends once a logged open has
            // closed again, or once a window seen earlier has been absent for CmGoneTicks ticks:
            // one connection per run.
            if (!ready)
            {
                if (cmOpenWin)
                { EndSession("확인되지 않은 연결 요청", "고객님이 허용하기 전에 연결 창이 열려 원격지원을 종료했습니다.\n다시 지원받으려면 프로그램을 다시 실행해 주세요."); return; }
            }
            else
            {
                if (cmOpenWin || openLoggedC > 0) requestSeen = true;
                if (openLoggedC > 0 && ConnLog.OpenNow() == 0) { EndSession("연결 1회 종료", "상담원 연결이 끝나 원격지원을 종료했습니다.\n다시 지원받으려면 프로그램을 다시 실행해 주세요."); return; }
                if (cmOpenWin) { cmSeen = true; cmGone = 0; }
                else if (cmSeen && ++cmGone >= CmGoneTicks) { EndSession("연결 1회 종료", "상담원 연결이 끝나 원격지원을 종료했습니다.\n다시 지원받으려면 프로그램을 다시 실행해 주세요."); return; }
            }

            // Render runs only when no step above ended the session.
            Render(running);
        }

        // Returns false if it ended the session (caller must stop).
        bool HandlePoll()
        {
            // Takes the mailbox contents and clears pollFresh under the lock, so each reply is
            // handled once.
            Dictionary<string, object> r; bool fresh; string forReq;
            lock (qGate) { r = pollResult; fresh = pollFresh; forReq = pollFor; pollFresh = false; }
            // Returns true (keep going) when there is no new reply, no current request, or the
            // reply belongs to an earlier request.
            if (!fresh || reqId == null || forReq != reqId) return true;
            // Three null replies in a row, about six seconds at one poll every two ticks, end the
            // session; any real reply resets the count.
            if (r == null) { if (++pollFails >= PollFailLimit) { EndSession("중계 서버 연결 끊김", "BRANORIX 상담 서버와 연결이 끊겨 안전을 위해 원격지원을 종료했습니다.\n다시 지원받으려면 프로그램을 다시 실행해 주세요."); return false; } return true; }
            pollFails = 0;
            // A reply without a state is treated as closed, and an unparsable round leaves
            // srvRound at 0.
            string st = Broker.S(r, "state") ?? "closed";
            int expires; if (int.TryParse(Broker.S(r, "expires_in"), out expires)) expiresIn = expires;
            // 상담원이 2회차(고객 re-approve)를 요청했는데 1회차 연결 정보를 받지 못해 큐가 reset된 경우: 설정되돌림→엔진 재시작→고객 허용 다시.
            int srvRound; int.TryParse(Broker.S(r, "round"), out srvRound);
            // Once claimed, a server round that differs from the local one in any live state ends
            // the session, except in the single case below.
            if (claimed && srvRound != round && (st == "claimed" || st == "ready" || st == "delivered" || st == "in_session"))
            {
                // Reapproval is accepted only for a move from round 1 to round 2, after ready,
                // while no connection has been reported, authorized or opened. Every other
                // mismatch ends the session.
                if (srvRound == 2 && round == 1 && st == "claimed" && ready && !startReported && !requestSeen && ConnLog.AuthorizedCount == 0 && ConnLog.OpenedCount == 0)
                    return Reapprove();
                EndSession("승인 회차 변경", "상담원이 연결을 다시 요청해 이번 원격지원을 끝냈습니다.\n다시 지원받으려면 프로그램을 다시 실행해 주세요.");
                return false;
            }
            if (st == "claimed")
            {
                // Only the first claimed reply goes through OnClaimed; later claimed replies with
                // the same round change nothing.
                if (!claimed && !OnClaimed(r, srvRound)) return false;
            }
            else if (st == "ready" || st == "delivered" || st == "in_session")
            {
                // A live state without a local claim means the two sides disagree, so the session
                // ends.
                if (!claimed) { EndSession("상태 오류", "상담 상태를 확인하지 못해 원격지원을 종료했습니다."); return false; }
            }
            else if (st == "rejected") ResetToChoice("상담원이 이 요청을 받지 않았습니다.\n상담원이 알려 준 번호가 맞는지 확인하고 다시 눌러 주세요.", "상담원 거절");
            else if (st == "expired") ResetToChoice(mode == "code" ? "코드 유효 시간이 지났습니다. 다시 선택해 주세요." : "상담원 응답이 없어 요청이 만료되었습니다. 다시 선택해 주세요.", "요청 만료");
            else if (st == "closed")
            {
                // A close after a claim ends the whole session; before a claim it only returns the
                // customer to the choice screen, as rejected and expired do.
                if (claimed) { EndSession("상담 종료", "상담원이 상담을 끝내 원격지원을 종료했습니다."); return false; }
                ResetToChoice("상담 요청이 닫혔습니다. 다시 선택해 주세요.", "요청 닫힘");
            }
            return true;
        }

        /// <summary>
        /// Accepts a claim only when the round is 1, the agent's engine ID is 9 or 10 digits, and,
        /// in button mode, the seat number matches the button pressed. Any failure ends the
        /// session. Code mode skips the seat check because no seat was chosen.
        /// </summary>
        bool OnClaimed(Dictionary<string, object> r, int srvRound)
        {
            int ano; int.TryParse(Broker.S(r, "agent_no"), out ano);
            if (mode == "button" && ano != chosenAgent)
            { EndSession("상담원 불일치", "고객님이 선택한 상담원과 다른 상담원 정보가 와서 원격지원을 종료했습니다."); return false; }
            if (srvRound != 1) { EndSession("상태 오류", "상담 상태를 확인하지 못해 원격지원을 종료했습니다."); return false; }
            round = srvRound;
            agentRdId = Broker.S(r, "agent_engine");
            // Example: an ID of 123456789 passes, while 12345678 or an ID containing a letter ends
            // the session.
            if (agentRdId == null || !Regex.IsMatch(agentRdId, @"^\d{9,10}$")) { EndSession("상담원 정보 오류", "상담원 정보를 확인하지 못해 원격지원을 종료했습니다."); return false; }
            // claimed is set only after every check passes, so a rejected claim never reaches the
            // approval screen.
            claimed = true; claimedAgent = ano; claimedName = Broker.S(r, "display_name");
            SessionLog.Write("고객용 서버 확인: " + ano + "번 상담원 수락(" + (mode == "code" ? "6자리 코드" : "번호 버튼") + "), 요청 " + reqId);
            return true;          // 이제 고객의 허용을 기다린다
        }

        /// <summary>
        /// Ignored unless a claim is pending and no allow is already under way. Render runs first
        /// so the screen switches to the preparing state before the slow steps block the UI thread.
        /// </summary>
        void AllowAgent()
        {
            if (finished || !claimed || allowing) return;
            allowing = true;
            Render(true);
            statusLabel.Text = "상태: 연결 준비 중…";
            statusLabel.Refresh();
            try
            {
                // The session marker is checked before anything is stopped or written. A failure
                // is logged with a restricted message and rethrown, so the outer catch ends the
                // session with the configuration unchanged.
                try { RdConfig.CheckSessionMarker(); }
                catch (Exception me)
                {
                    // 중단 라인(확인된 문구만) + 예외 타입명 한 줄(경로·레지스트리 전문·DACL SDDL 제외) — 재현 시 원인 특정용.
                    string msg = me is RdConfig.StateException || me is InvalidDataException ? me.Message : "표식 확인 실패(" + me.GetType().Name + ")";
                    SessionLog.Write("고객용 [허용] 중단: " + msg + " (엔진 정지·설정 쓰기·엔진 재시작·준비 알림 안 함, 설정·백업·표식 보존)");
                    throw new InvalidOperationException(msg);
                }
                // h2 is a 32-byte secret whose base64 form becomes the ready proof, and raw
                // becomes a 24-character string by mapping each byte into alpha by remainder. Only
                // a storage form derived from h2 and the machine key goes into the configuration,
                // and h2 is zeroed once it has been encoded.
                byte[] h2 = new byte[32]; byte[] raw = new byte[24];
                using (var rng = new RNGCryptoServiceProvider()) { rng.GetBytes(h2); rng.GetBytes(raw); }
                StringBuilder sb = new StringBuilder();
                const string alpha = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
                foreach (byte bb in raw) sb.Append(alpha[bb % alpha.Length]);
                string h1storage = RdCrypt.PermanentH1Storage(h2, RdCrypt.MachineKey());
                sessionPw = Convert.ToBase64String(h2);
                Array.Clear(h2, 0, h2.Length);
                // The engine must be confirmed stopped before its configuration is rewritten; if
                // it is not, nothing is written.
                if (!Owned.KillAndConfirm()) throw new InvalidOperationException("엔진을 멈추지 못했습니다");
                // Writes the granted options, the claimed agent's engine ID and the derived
                // credential in one call, then resets the log and restarts the engine. sinceAllow
                // restarts here and drives the ready wait in OnTick.
                RdConfig.WriteSessionAuth(SessionOptions(), agentRdId, h1storage, sb.ToString());
                h1storage = null;
                ConnLog.Reset(false);
                Engine.Start(enginePath, "");
                sinceAllow.Restart();
                // Only the last four digits of the agent ID reach the log.
                SessionLog.Write("고객용 [원격지원 허용]: " + claimedAgent + "번 상담원, 허용목록 = 상담원 엔진 ID 끝 4자리 " + agentRdId.Substring(agentRdId.Length - 4) + ", 이 세션 권한 = " + GrantText + " 켬 / 카메라·마이크(오디오) 끔, 1회 인증값(h1) 해시 저장 형식으로 기록(원문 없음), 엔진 재시작");
            }
            catch (Exception ex) { sessionPw = null; EndSession("허용 처리 실패", "원격 연결을 준비하지 못해 원격지원을 종료했습니다.\n(" + ex.Message + ")"); }
        }

        /// <summary>
        /// Disarms the connection log, stops the engine, restores the baseline options and restarts
        /// the engine. It then clears the round-1 approval state so the approval screen appears
        /// again, and returns true so OnTick continues. A failure at any step ends the session and
        /// returns false.
        /// </summary>
        bool Reapprove()                  // 상담원이 2회차 요청: 1회차에서 받은 연결 정보를 쓸 수 없었던 경우
        {
            ConnLog.Armed = false;
            try
            {
                if (!Owned.KillAndConfirm()) throw new InvalidOperationException("엔진을 멈추지 못했습니다");
                RdConfig.RevokeSessionAuth(Options);
                ConnLog.Reset(false);
                Engine.Start(enginePath, "");
            }
            catch (Exception ex)
            {
                EndSession("재승인 준비 실패", "이전 허용을 취소하는 중 문제가 생겨 안전을 위해 원격지원을 종료했습니다.\n(" + ex.Message + ")");
                return false;
            }
            round = 2; allowing = false; ready = false; sessionPw = null;
            cmSeen = false; cmGone = 0; reapproved = true;
            SessionLog.Write("고객용: 상담원이 연결 정보를 받지 못해 2회차 승인 요청 → 1회차 인증값·허용목록 폐기(엔진 정지·설정 되돌림·재시작), 고객 허용 다시 기다림");
            Render(true);
            return true;
        }

        /// <summary>
        /// Posts the decline without checking the reply and then ends the session; a declined claim
        /// never returns to the choice screen.
        /// </summary>
        void DeclineAgent()
        {
            if (finished || !claimed || allowing) return;
            Broker.Post("/v1/customer/decline", Broker.Body("req_id", reqId, "poll_token", pollToken));
            SessionLog.Write("고객용 [거절]: " + claimedAgent + "번 상담원");
            EndSession("고객 거절", "연결을 거절했습니다. 원격지원을 종료합니다.");
        }

        /// <summary>
        /// Works only from the choice screen: it needs a shown ID and no request in progress. The
        /// engine ID is sent with the seat number, and on success the request's identifiers are
        /// stored and the countdown starts from the broker's expires_in.
        /// </summary>
        void RequestAgent(int no)
        {
            if (finished || shownId == null || mode != null) return;
            noteLabel.Text = "요청 보내는 중…"; noteLabel.ForeColor = Brand.Muted; noteLabel.Refresh();
            var r = Broker.Post("/v1/customer/request", Broker.Body("seat_no", no, "rd_id", shownId));
            if (Broker.IsOk(r))
            {
                mode = "button"; chosenAgent = no;
                reqId = Broker.S(r, "req_id"); pollToken = Broker.S(r, "poll_token"); check = Broker.S(r, "check");
                int.TryParse(Broker.S(r, "expires_in"), out expiresIn);
                sinceReq.Restart(); pollFails = 0; noteLabel.Text = "";
                SessionLog.Write("고객용 " + no + "번 상담원 요청 보냄, 요청 " + reqId);
                Render(true);
            }
            else
            {
                noteLabel.ForeColor = Brand.Danger;
                // A 429 status gets its own wait message; any other rejection is shown as the seat
                // having no open consultation.
                string rst = Broker.S(r, "_status");
                if (r == null) noteLabel.Text = "상담 서버에 연결하지 못했습니다. 잠시 뒤 다시 눌러 주세요.";
                else if (rst == "429") noteLabel.Text = "요청이 너무 잦습니다. 1분 뒤 다시 눌러 주세요.";
                else noteLabel.Text = no + "번 상담원에게 지금 열린 상담이 없습니다.\n상담원이 알려 준 번호가 맞는지 확인하고 다시 눌러 주세요.";
                SessionLog.Write("고객용 " + no + "번 요청 실패: " + (r == null ? "서버 없음" : Broker.S(r, "error")));
            }
        }

        /// <summary>
        /// Same guards and bookkeeping as RequestAgent, but the broker issues the code and no seat
        /// is recorded, so OnClaimed later skips the seat comparison.
        /// </summary>
        void RequestCode()
        {
            if (finished || shownId == null || mode != null) return;
            noteLabel.Text = "코드 받는 중…"; noteLabel.ForeColor = Brand.Muted; noteLabel.Refresh();
            var r = Broker.Post("/v1/customer/code", Broker.Body("rd_id", shownId));
            if (Broker.IsOk(r))
            {
                mode = "code";
                reqId = Broker.S(r, "req_id"); pollToken = Broker.S(r, "poll_token"); code = Broker.S(r, "code");
                int.TryParse(Broker.S(r, "expires_in"), out expiresIn);
                sinceReq.Restart(); pollFails = 0; noteLabel.Text = "";
                SessionLog.Write("고객용 6자리 코드 받음, 요청 " + reqId);
                Render(true);
            }
            else
            {
                noteLabel.ForeColor = Brand.Danger;
                noteLabel.Text = r == null ? "상담 서버에 연결하지 못했습니다. 잠시 뒤 다시 눌러 주세요."
                    : (Broker.S(r, "_status") == "429" ? "요청이 너무 잦습니다. 1분 뒤 다시 눌러 주세요." : "코드를 받지 못했습니다. 다시 눌러 주세요.");
            }
        }

        /// <summary>
        /// Works only before a claim; after a claim, the decline and stop paths take over. The
        /// close is posted without checking the reply.
        /// </summary>
        void CancelRequest(string why)
        {
            if (reqId == null || claimed) return;
            Broker.Post("/v1/customer/close", Broker.Body("req_id", reqId, "poll_token", pollToken, "reason", "customer_cancel"));
            ResetToChoice("", why);
        }

        /// <summary>
        /// Clears every request field, so the choice screen reappears and a late poll reply for the
        /// old request is discarded. Nulling uiState makes Show redraw even when the state name has
        /// not changed.
        /// </summary>
        void ResetToChoice(string note, string why)
        {
            SessionLog.Write("고객용 요청 정리: " + why + ", 요청 " + reqId);
            mode = null; reqId = null; pollToken = null; code = null; check = null; chosenAgent = 0;
            noteLabel.ForeColor = Brand.Danger; noteLabel.Text = note;
            uiState = null; Render(true);
        }

        /// <summary>
        /// Does nothing outside code mode. After a successful copy the timer is restarted, so each
        /// copy shows the caption for a full two seconds.
        /// </summary>
        void CopyCode()
        {
            if (uiState != "코드" || code == null) return;
            if (Brand.CopyText(code))
            {
                primaryButton.Text = "복사됨 ✓  상담원에게 보내 주세요";
                copiedTimer.Stop(); copiedTimer.Start();
                SessionLog.Write("고객용 코드 복사");
            }
            else primaryButton.Text = "복사 실패 - 코드를 불러 주세요";
        }

        /// <summary>
        /// Formats seconds as m:ss and clamps negatives: 125 gives "2:05" and -3 gives "0:00".
        /// </summary>
        static string LeftText(int sec) { if (sec < 0) sec = 0; return (sec / 60) + ":" + (sec % 60).ToString("00"); }

        /// <summary>
        /// Picks one screen by priority: authorized connection, seen request, allowing, claimed,
        /// button request, code request, choice, and otherwise preparation. Countdowns are
        /// recomputed on each call as the broker's expires_in minus the time since the request.
        /// </summary>
        void Render(bool running)
        {
            // Example: seat 3 whose name is exactly "3번 상담원" shows just that label, and any other
            // name is appended in parentheses. With seat 0, a claimed request gets a generic label
            // plus any name.
            string agentLabel = claimedAgent > 0 ? claimedAgent + "번 상담원" + (claimedName != null && claimedName != claimedAgent + "번 상담원" ? "(" + claimedName + ")" : "") : (claimed ? "BRANORIX 상담원" + (claimedName != null ? "(" + claimedName + ")" : "") : "");
            if (ConnLog.AuthorizedCount > 0)
                Show("수락", "원격지원 중", "상태: " + agentLabel + "이 원격지원 중입니다",
                    "허용한 권한(화면 공유·마우스·키보드·클립보드·파일 전송·원격 재부팅)이 이 연결에만 적용되어 있습니다. 카메라·마이크는 꺼져 있습니다.\n"
                    + "관리자 권한(UAC) 창이 뜨면 내용을 확인하고 고객님이 직접 [예]를 눌러 주세요. 비밀번호는 알려 주지 마세요.\n"
                    + "지원을 끝내려면 아래 [지원 종료]를 누르세요. 재부팅되어도 연결과 권한은 끝납니다.");
            else if (requestSeen)
                Show("요청", "상담원 연결 중", "상태: " + agentLabel + " 연결 중(허용한 상담원만 연결됩니다)",
                    "고객님이 허용한 " + agentLabel + "이 연결하고 있습니다.\n허용한 권한은 이 연결에만 적용됩니다. 끝내려면 [지원 종료].");
            else if (allowing)
                Show("준비중", agentLabel, ready ? "상태: 상담원 연결 기다리는 중" : "상태: 연결 준비 중",
                    "허용했습니다. 곧 " + agentLabel + "이 연결합니다.\n허용한 권한은 이 연결에만 적용됩니다. 끝내려면 [지원 종료].");
            else if (claimed)
                Show("허용대기", agentLabel, reapproved ? "상태: 다시 허용이 필요합니다(이전 허용은 취소됨)" : "상태: 고객님의 허용을 기다립니다",
                    (reapproved ? "상담원 쪽에서 연결 정보를 받지 못해 이전 허용을 취소했습니다. 계속하려면 다시 허용해 주세요.\n" : "")
                    + agentLabel + "이 원격지원을 요청합니다. 허용하면 이 상담원이 이번 연결에서만 쓸 수 있습니다:\n"
                    + "· 화면 공유 · 마우스·키보드 · 클립보드 · 파일 전송\n· 원격 재부팅 (허용 버튼이 재부팅하지는 않습니다)\n"
                    + "카메라·마이크(소리)는 꺼져 있습니다.\n관리자 권한(UAC) 창이 뜨면 고객님이 직접 확인하고 [예]를 눌러 주세요. 비밀번호는 알려 주지 마세요.\n"
                    + "전화 중인 BRANORIX 상담원이 맞을 때만 [원격지원 허용]을 눌러 주세요. 허용 전에는 화면이 보이지 않습니다.");
            else if (mode == "button")
                Show("요청보냄", chosenAgent + "번 상담원 · 확인 번호 " + check, "상태: 상담원 응답 기다리는 중 · " + LeftText(expiresIn - (int)sinceReq.Elapsed.TotalSeconds) + " 남음",
                    "상담원에게 확인 번호 [" + check + "]를 불러 주세요.\n상담원이 확인하고 연결하면 RustDesk 연결창이 뜹니다.");
            else if (mode == "code")
                Show("코드", FormatCode(code), "상태: 코드 유효 시간 " + LeftText(expiresIn - (int)sinceReq.Elapsed.TotalSeconds) + " 남음",
                    "이 6자리 코드를 상담원에게 불러 주거나 [코드 복사]로 보내 주세요.\n한 번만 쓸 수 있는 코드입니다.");
            else if (shownId != null)
            {
                var left = TimeSpan.FromMinutes(ExpiryMinutes) - sinceShown.Elapsed;
                Show("선택", "상담원 번호를 눌러 주세요", "상태: 대기 중 · " + LeftText((int)left.TotalSeconds) + " 남음",
                    "전화로 안내받은 상담원 번호를 누르세요.\n번호를 모르면 [6자리 코드로 연결]을 누르고 코드를 불러 주세요.");
            }
            else ShowPrep(running);
        }

        /// <summary>
        /// "123456" becomes "123 456"; anything not exactly six characters is returned unchanged.
        /// </summary>
        static string FormatCode(string c) { return (c != null && c.Length == 6) ? c.Substring(0, 3) + " " + c.Substring(3) : c; }

        void ShowPrep(bool running)
        {
            Show("준비", "원격 연결 준비 중…", running ? "상태: 준비 중" : "상태: 시작 중", "잠시만 기다려 주세요.\n원격지원 연결을 준비하고 있습니다.");
        }

        /// <summary>
        /// The status line updates on every call. Everything else is rebuilt only when the state or
        /// the big text changes, which keeps focus and layout steady between ticks.
        /// </summary>
        void Show(string state, string big, string status, string guide)
        {
            if (statusLabel.Text != status) statusLabel.Text = status;
            if (uiState == state && idLabel.Text == big) return;
            uiState = state;
            SuspendLayout();
            idLabel.Text = big;
            idLabel.ForeColor = state == "선택" || state == "준비" ? Brand.Ink : Brand.Accent;
            idLabel.Font = state == "코드" ? Brand.F(28, FontStyle.Bold) : Brand.F(state == "선택" ? 17 : 20, FontStyle.Bold);
            guideLabel.Text = guide;
            bool choose = state == "선택";
            agentGrid.Visible = choose; codeButton.Visible = choose;
            primaryButton.Visible = state == "코드" || state == "허용대기";
            cancelButton.Visible = state == "요청보냄" || state == "코드" || state == "허용대기";
            primaryButton.Text = state == "허용대기" ? "원격지원 허용" : "코드 복사";
            cancelButton.Text = state == "허용대기" ? "거절" : "취소하고 다시 선택";
            if (!choose && state != "요청보냄" && state != "코드") noteLabel.Text = "";
            if (state == "허용대기") ActiveControl = cancelButton;   // 허용은 마우스 클릭으로만(실수 방지)
            if (ActiveControl == stopButton) ActiveControl = null;
            stopButton.Visible = true;
            // On the choice screen, focus falls back to seat 1 when nothing visible holds it; in
            // code mode it falls back to the copy button. The stop button never keeps focus after
            // a redraw.
            if (choose && (ActiveControl == stopButton || ActiveControl == null || !ActiveControl.Visible)) ActiveControl = agentButtons[0];
            if (state == "코드" && (ActiveControl == null || ActiveControl == stopButton || !ActiveControl.Visible)) ActiveControl = primaryButton;
            ResumeLayout(true);
        }

        /// <summary>
        /// The wording depends on the kind that the connection log recorded for the second request.
        /// </summary>
        static string SecondMessage() { return (ConnLog.SecondKind == "화면 세션" ? "추가 화면 세션을 감지해 원격지원을 종료했습니다." : "추가 연결을 감지해 원격지원을 종료했습니다.") + "\n다시 지원받으려면 프로그램을 다시 실행해 주세요."; }

        /// <summary>
        /// Tears down first, then marks the form as ended and hides the action buttons before any
        /// message box, so the dialog never sits over live controls. The Close that follows
        /// triggers a Finish that does nothing.
        /// </summary>
        void EndSession(string reason, string message)
        {
            Finish(reason);
            uiState = "종료";
            idLabel.Text = "(원격지원 종료됨)"; idLabel.ForeColor = Color.Gray;
            agentGrid.Visible = codeButton.Visible = primaryButton.Visible = cancelButton.Visible = false;
            if (message != null) MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        /// <summary>
        /// Runs at most once. The timer stops before teardown so no tick runs in between. The
        /// configuration is restored only when the engine is confirmed stopped; otherwise the
        /// surviving process IDs are recorded. An open broker request is closed with a reason code,
        /// and a failed cleanup is shown in a dialog, or only logged during a Windows shutdown.
        /// </summary>
        void Finish(string reason)
        {
            if (finished) return;
            finished = true;
            timer.Stop();
            EngineWindow.Stop();
            SessionLog.Write("고객용 종료: " + reason + " (기본 창 숨김 누적 " + EngineWindow.HiddenCount + "회)" + (ConnLog.SecondInfo != null ? " / " + ConnLog.SecondInfo : ""));
            statusLabel.Text = "상태: 종료 중..."; statusLabel.Refresh();
            bool killed = Owned.KillAndConfirm();
            string restoreErr = null;
            if (killed) restoreErr = RdConfig.Restore(); else RdConfig.UpdatePids(Owned.AliveWithStart());
            if (reqId != null) Broker.Post("/v1/customer/close", Broker.Body("req_id", reqId, "poll_token", pollToken, "reason", CloseCode(reason)));
            if (!killed || restoreErr != null)
            {
                if (shuttingDown)
                    SessionLog.Write("고객용 Windows 종료 중 정리 미완료(" + (killed ? "설정 복구 실패" : "엔진 일부 남음") + ") - 다음 실행 때 표식 기준으로 다시 정리");
                else MessageBox.Show(this, (killed ? "RustDesk 설정을 되돌리지 못했습니다(" + restoreErr + ").\n" : "원격 프로그램 일부가 종료되지 않았습니다.\n") + "다음 실행 때 다시 정리합니다. 계속되면 상담원에게 알려 주세요.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Maps the local reason text to a broker close code by prefix, so the order of checks
        /// matters. "고객이 종료했습니다." matches customer_stop before the broader "고객" prefix is reached.
        /// "고객 거절" falls to customer_cancel, and "엔진 재시작 실패" falls to engine_fail.
        /// </summary>
        static string CloseCode(string reason)
        {
            if (reason == null) return "other";
            if (reason.StartsWith("고객이 종료")) return "customer_stop";
            if (reason == "창 닫힘" || reason.StartsWith("Windows 종료")) return "window_closed";
            if (reason.StartsWith("중계 서버")) return "poll_fail";
            if (reason.IndexOf("엔진", StringComparison.Ordinal) >= 0 || reason.StartsWith("원격 프로그램 창")) return "engine_fail";
            if (reason.StartsWith("고객") || reason.StartsWith("대기 시간")) return "customer_cancel";
            return "other";
        }

        /// <summary>
        /// Stays silent until a claim sets the round. Each event carries a fresh sequence number,
        /// and the outcome is only logged.
        /// </summary>
        void SendEvent(string kind)
        {
            if (reqId == null || round < 1) return;
            int seq = ++eventSeq;
            var r = Broker.Post("/v1/customer/event", Broker.Body("req_id", reqId, "poll_token", pollToken, "round", round, "seq", seq, "kind", kind, "observed_ms_ago", 0));
            SessionLog.Write("고객용 서버 보고: " + kind + " (순번 " + seq + ", " + (Broker.IsOk(r) ? "받음" : (r == null ? "서버 연결 실패" : Broker.S(r, "error"))) + ")");
        }

        // Windows 종료·재부팅: QUERYENDSESSION에서 막지 않고 즉시 정리(엔진 KillAndConfirm 먼저, 설정 복구는 시도만).
        protected override void WndProc(ref Message m)
        {
            // Answers yes to the shutdown query without cleaning up, because the shutdown may
            // still be cancelled.
            if (m.Msg == WM_QUERYENDSESSION) { queryEndPending = true; m.Result = (IntPtr)1; return; }
            if (m.Msg == WM_ENDSESSION)
            {
                // A non-zero WParam means the session is really ending, so teardown runs now with
                // shuttingDown set, and failures are logged instead of shown in dialogs. A zero
                // WParam means the shutdown was cancelled and the session continues.
                if (m.WParam != IntPtr.Zero) { shuttingDown = true; Finish("Windows 종료·재부팅 확정(세션·권한 폐기)"); }
                else { if (!finished) SessionLog.Write("고객용 Windows 종료 " + (queryEndPending ? "확인 뒤 " : "") + "취소됨: 상담 계속"); queryEndPending = false; m.Result = IntPtr.Zero; return; }
            }
            base.WndProc(ref m);
        }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // If another copy of either the customer or the agent program holds the
            // single-instance lock, this one exits before any form or engine is created.
            if (!Startup.AcquireSingleInstance())
            { MessageBox.Show("BRANORIX 원격지원 프로그램(고객용 또는 상담원용)이 이미 실행 중입니다.", "BRANORIX 원격지원", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Broker.Ver = Broker.CustomerVer;
            SessionLog.Tag = "v32";
            Application.Run(new CustomerForm());
        }
    }
}
