/*
 * Provides the shared pieces for the customer windows and their server calls. Brand reads the
 * screen DPI once and uses it to size fonts, padding and buttons. It also builds each window's
 * top-down body panel in SetupForm. EnableFit then watches that window, and when it grows past the
 * screen's working area it first compacts the body; if that is not enough, on a later pass it
 * moves the pinned controls into a docked bar and turns on scrolling. IdText reduces a typed ID to
 * 9 or 10 digits or null, and Broker posts versioned JSON to fixed-origin /v1/ paths and returns
 * the parsed reply or null; Ver must be set before any post is sent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Reflection;

namespace QuareVik {

    // ─────────────────────────── 브랜드 ───────────────────────────
    internal static class Brand {
        public static readonly Color Accent = Color.FromArgb(0x36, 0x9C, 0x8E);
        public static readonly Color AccentDark = Color.FromArgb(0x28, 0x7A, 0x6F);
        public static readonly Color Ink = Color.FromArgb(0x31, 0x2F, 0x30);
        public static readonly Color Muted = Color.FromArgb(0x67, 0x74, 0x7C);
        public static readonly Color Back = Color.White;
        public static readonly Color Panel = Color.FromArgb(0xF2, 0xF7, 0xF6);
        public static readonly Color Danger = Color.FromArgb(0xC0, 0x39, 0x2B);
        public static readonly Color Disabled = Color.FromArgb(0xD6, 0xDB, 0xDD);
        public const string FontName = "맑은 고딕";

        /// <summary>
        /// Zero means the DPI has not been read yet; the Scale getter fills this on the first read
        /// and keeps it, so a later DPI change is not picked up.
        /// </summary>
        static float scale = 0f;
        // 화면 맞춤 상태: "없음", "축소" 또는 "스크롤" (세션 로그에도 기록).
        public static string FitMode = "없음";
        /// <summary>
        /// Point sizes already grow with DPI when drawn, so F does not multiply by Scale; only this
        /// factor, which the shown code leaves at 1, is applied to them.
        /// </summary>
        static float fontScale = 1f;
        // 화면 DPI 배율: 내가 그린 도형은 Windows가 늘리지 않으므로 모든 픽셀을 내가 곱해야 한다.
        public static float Scale {
            get {
                // If reading the DPI throws, s stays 1 and is cached like a real value, so the
                // read is not retried.
                if (scale <= 0f) {
                    float s = 1f;
                    try {
                        // WinForms는 96 DPI를 배율 1로 둔다.
                        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) s = g.DpiX / 96f;
                    } catch (Exception) { }
                    scale = s;
                }
                return scale;
            }
        }
        /// <summary>
        /// At 144 DPI Scale is 1.5, so S(24) gives 36 and S(470) gives 705, while S(3) gives 4.5,
        /// which Math.Round's default to-even rounding turns into 4.
        /// </summary>
        public static int S(int px) { return (int)Math.Round(px * Scale); }
        public static Font F(float pt, FontStyle style) {
            return new Font(FontName, pt * fontScale, style);
        }
        public static Font F(float pt) { return F(pt, FontStyle.Regular); }

        public static Image Logo() {
            // The stream is not disposed here because GDI+ needs the stream to stay open for the
            // whole life of an image loaded from it; a missing resource gives null.
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SOLLAZO.Logo");
            return s != null ? Image.FromStream(s) : null;
        }

        // 창 아이콘. 없으면 null.
        public static Icon AppIcon() {
            try {
                // A failing Icon constructor also ends in null, so callers can assign the result
                // straight to Form.Icon.
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SOLLAZO.Icon");
                return s != null ? new Icon(s) : null;
            } catch (Exception) { return null; }
        }

        // ── 사용자를 위한 화면(원격 지원·연결) 공통 바탕 ──
        public static FlowLayoutPanel SetupForm(Form f, string title, string subtitle) {
            f.Text = title; f.Icon = AppIcon(); f.BackColor = Back; f.ForeColor = Ink;
            f.Font = F(10.5f); f.FormBorderStyle = FormBorderStyle.FixedSingle;
            f.MaximizeBox = false; f.StartPosition = FormStartPosition.CenterScreen;
            // 본문은 조각(FlowLayoutPanel)이 내용에 따라 세로로 늘어났다 줄어든다.
            // 창 크기는 조각에서 계산한다.
            f.AutoSize = true; f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Every size is already multiplied through S, so WinForms must not scale the form a
            // second time.
            f.AutoScaleMode = AutoScaleMode.None;
            FlowLayoutPanel body = new FlowLayoutPanel();
            body.FlowDirection = FlowDirection.TopDown; body.WrapContents = false;
            body.AutoSize = true; body.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            body.Padding = new Padding(S(24), S(18), S(24), S(20)); body.BackColor = Back;
            Image l = Logo();
            if (l != null) {
                PictureBox pb = new PictureBox();
                pb.Image = l; pb.SizeMode = PictureBoxSizeMode.Zoom;
                // The width keeps the image's aspect ratio, so a 200x100 logo at scale 1 becomes
                // 92x46.
                int lh = S(46); pb.Size = new Size((int)(lh * (float)l.Width / l.Height), lh);
                pb.Margin = new Padding(0, 0, 0, S(4));
                pb.AccessibleName = "JK컴퓨터 로고";
                body.Controls.Add(pb);
            }
            Label sub = Text(subtitle, F(10.5f, FontStyle.Bold), Muted);
            sub.Margin = new Padding(0, 0, 0, S(6));
            body.Controls.Add(sub);
            // The rule is as wide as the content column and at least 2 pixels high, even at low
            // DPI.
            Panel line = new Panel(); line.BackColor = Accent; line.Size = new Size(ContentWidth, Math.Max(2, S(3)));
            line.Margin = new Padding(0, 0, 0, S(12));
            body.Controls.Add(line);
            f.Controls.Add(body);
            return body;
        }

        // 화면에 안 들어가면 먼저 여백을 줄이고, 그래도 넘치면 스크롤을 건다.
        // 단추는 스크롤 밖에 붙인다 — 스크롤은 "화면에 안 들어갈 때"만 나타난다.
        public static void EnableFit(Form f, FlowLayoutPanel body, params Control[] pinned) {
            // Stage only moves forward, so each window is compacted at most once and switched to
            // scrolling at most once.
            int stage = 0;          // 0 = 맞는 중, 1 = 여백 줄임, 2 = 스크롤
            bool busy = false;      // 크기를 바꾸는 동안의 재진입 방지
            MethodInvoker recheck = null; // 줄인 뒤의 판정은 다음 차례로 미룬다
            EventHandler check = delegate(object s, EventArgs e) {
                // Before the handle exists the size and screen are not final; busy stops the
                // SizeChanged events that this handler raises itself from re-entering it.
                if (busy || !f.IsHandleCreated) return;
                Rectangle wa = Screen.FromControl(f).WorkingArea;
                // Once stage is 2 nothing is resized again, but Keep below still runs on every
                // event.
                if (stage < 2 && (f.Height > wa.Height || f.Width > wa.Width)) {
                    busy = true;
                    try {
                        string before = f.Width + "x" + f.Height;
                        if (stage == 0) {
                            stage = 1;
                            Compact(body, pinned);
                            // 줄인 뒤 실제 조각 크기로 창 크기를 다시 정한다.
                            f.AutoSize = false;
                            f.ClientSize = body.GetPreferredSize(Size.Empty);
                            f.AutoSize = true;
                            SessionLog.Write("화면 맞춤 축소 결과: 창 " + f.Width + "x" + f.Height + " (작업 영역 높이 " + wa.Height + ")");
                            // 다음 차례에서도 안 맞으면 스크롤을 건다.
                            f.BeginInvoke(new MethodInvoker(delegate() { recheck(); }));
                        } else {
                            stage = 2;
                            // Scrolling is reached only when the window still overflows on a later
                            // event, either from the queued recheck or from another resize.
                            ScrollMode(f, body, pinned, wa);
                        }
                        FitMode = stage == 1 ? "축소" : "스크롤";
                        SessionLog.Write("화면 맞춤 " + FitMode + " 적용: 적용 전 창 " + before
                            + (stage == 2 ? ", 적용 후 " + f.Width + "x" + f.Height : "")
                            + ", 작업 영역 " + wa.Width + "x" + wa.Height + ", DPI 배율 " + Scale.ToString("0.00"));
                    } finally { busy = false; }
                }
                // Keep runs whether or not the window fits, so a move or resize never leaves the
                // window's edges outside the working area.
                Keep(f, wa);
            };
            // Recheck is assigned after check because check's body refers to it; BeginInvoke runs
            // it only after the layout messages already queued have been handled.
            recheck = delegate() { check(f, EventArgs.Empty); };
            f.Load += check;
            f.SizeChanged += check;
            // Shown runs a final check and then logs the settled size, position and fit mode.
            f.Shown += delegate(object s, EventArgs e) {
                check(f, EventArgs.Empty);
                Rectangle wa = Screen.FromControl(f).WorkingArea;
                SessionLog.Write("화면: DPI 배율 " + Scale.ToString("0.00") + ", 창 " + f.Width + "x" + f.Height
                    + " 위치 " + f.Left + "," + f.Top + ", 작업 영역 " + wa.Width + "x" + wa.Height + ", 맞춤 " + FitMode);
            };
        }

        // 여백을 반으로 줄이고, 로고와 넓은 단추의 높이, 글귀의 세로 안쪽 여백도 줄인다.
        static void Compact(FlowLayoutPanel body, Control[] pinned) {
            // Top and bottom margins are halved with integer division, so a bottom margin of 8
            // becomes 4 and one of 7 becomes 3.
            body.SuspendLayout();
            body.Padding = new Padding(S(16), S(8), S(16), S(8));
            foreach (Control c in body.Controls) {
                Padding m = c.Margin;
                c.Margin = new Padding(m.Left, m.Top / 2, m.Right, m.Bottom / 2);
                PictureBox pb = c as PictureBox;
                if (pb != null && pb.Image != null) {
                    int h = S(30);
                    pb.Size = new Size((int)(h * (float)pb.Image.Width / pb.Image.Height), h);
                }
                Button b = c as Button;
                // Only full-width buttons shrink, from two font heights plus S(10) to one and a
                // half plus S(6); a font height of 20 at scale 1 takes the button from 50 to 36.
                if (b != null && b.Width >= ContentWidth) b.Height = b.Font.Height * 3 / 2 + S(6);
                Label la = c as Label;
                if (la != null && la.Padding.Vertical > 0)
                    la.Padding = new Padding(0, la.Padding.Top / 2, 0, la.Padding.Bottom / 2);
            }
            body.ResumeLayout(true);
        }

        // 단추 줄을 스크롤 밖에 붙여, 스크롤을 거는 순간 아래쪽 조각으로 옮긴다.
        static void ScrollMode(Form f, FlowLayoutPanel body, Control[] pinned, Rectangle wa) {
            // 스크롤 막대 폭만큼 넓히되, 작업 영역 폭을 넘지 않는다.
            int w = Math.Min(f.Width + SystemInformation.VerticalScrollBarWidth, wa.Width);
            f.SuspendLayout();
            // AutoSize must be off so the window can be fixed to the working area's height instead
            // of the body's full height.
            f.AutoSize = false;
            FlowLayoutPanel bar = new FlowLayoutPanel();      // 붙임 조각 — 창 아래에 고정된다
            bar.FlowDirection = FlowDirection.TopDown; bar.WrapContents = false;
            bar.AutoSize = true; bar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            bar.Dock = DockStyle.Bottom; bar.BackColor = Back;
            bar.Padding = new Padding(body.Padding.Left, S(4), body.Padding.Right, S(6));
            // The pinned controls keep the order of the array inside the bar, which is docked to
            // the bottom so it stays visible while the body scrolls.
            foreach (Control c in pinned) { body.Controls.Remove(c); bar.Controls.Add(c); }
            body.AutoSize = false; body.Dock = DockStyle.Fill; body.AutoScroll = true;
            f.Controls.Add(bar);
            // WinForms docks controls from the back of the z-order first, so bringing the filled
            // body to the front lets the bottom bar take its space before the body fills the rest.
            body.BringToFront();
            f.Size = new Size(w, wa.Height);
            f.ResumeLayout(true);
        }

        // 창이 작업 영역 밖으로 넘어가 단추가 잡히지 않는 일을 막는다.
        static void Keep(Form f, Rectangle wa) {
            // With a working area from 0 to 1040, a 300-pixel-high window at Top 900 ends at 1200,
            // so t becomes 740; a window taller than the area gets a negative t, which is then
            // raised to the area's top.
            int l = f.Left, t = f.Top;
            // 창이 작업 영역보다 크면 왼쪽·위를 작업 영역에 맞춘다.
            if (f.Right > wa.Right) l = wa.Right - f.Width;
            if (f.Bottom > wa.Bottom) t = wa.Bottom - f.Height;
            if (l < wa.Left) l = wa.Left;
            if (t < wa.Top) t = wa.Top;
            if (l != f.Left || t != f.Top) f.Location = new Point(l, t);
        }

        public static int ContentWidth { get { return S(470); } }

        /// <summary>
        /// Setting both minimum and maximum width to ContentWidth makes AutoSize grow the label's
        /// height only, so long text wraps inside the column.
        /// </summary>
        public static Label Text(string text, Font font, Color color) {
            return new Label {
                Text = text, Font = font, ForeColor = color, AutoSize = true,
                MaximumSize = new Size(ContentWidth, 0), MinimumSize = new Size(ContentWidth, 0),
                // 문구 안의 &를 밑줄 글쇠로 해석하지 않는다.
                UseMnemonic = false, Margin = new Padding(0, 0, 0, S(8))
            };
        }

        public static Button BigButton(string text, bool primary, Font font) {
            Button b = new Button();
            b.Text = text; b.Font = font; b.FlatStyle = FlatStyle.Flat;
            b.UseMnemonic = false;                        // Label Text에서 말한 같은 이유
            b.Cursor = Cursors.Hand;
            // Height is two font heights plus S(10), which is the size Compact recognises and
            // reduces through the ContentWidth width.
            b.Size = new Size(ContentWidth, font.Height * 2 + S(10));
            b.Margin = new Padding(0, S(4), 0, S(8));
            StylePrimary(b, primary);
            // Restyling on EnabledChanged turns a primary button grey while it is disabled and
            // back to the accent color when it is enabled again.
            b.EnabledChanged += delegate(object s, EventArgs e) { StylePrimary(b, primary); };
            // 포커스 표시: 납작한 단추에는 포커스 테두리가 잘 보이지 않으므로 안쪽에 점선을 그린다.
            b.GotFocus += delegate(object s, EventArgs e) { b.Invalidate(); };
            b.LostFocus += delegate(object s, EventArgs e) { b.Invalidate(); };
            b.Paint += delegate(object s, PaintEventArgs e) {
                if (!b.Focused) return;
                int w = Math.Max(2, S(2)), m = Math.Max(3, S(4));
                // White shows against the accent background of an enabled primary button; every
                // other state draws the ring in ink.
                using (Pen p = new Pen(primary && b.Enabled ? Color.White : Brand.Ink, w)) {
                    p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    // The rectangle is inset by m on every side, and one pixel is taken off
                    // because DrawRectangle also paints the right and bottom edge.
                    e.Graphics.DrawRectangle(p, m, m, b.Width - 2 * m - 1, b.Height - 2 * m - 1);
                }
            };
            return b;
        }

        /// <summary>
        /// Primary buttons have no border and take the accent color, or Disabled while disabled;
        /// the others get a muted border at least one pixel wide and a panel-colored hover.
        /// </summary>
        static void StylePrimary(Button b, bool primary) {
            if (primary) {
                b.BackColor = b.Enabled ? Accent : Disabled;
                b.ForeColor = Color.White;
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = AccentDark;
                b.FlatAppearance.MouseDownBackColor = AccentDark;
            } else {
                b.BackColor = Back;
                b.ForeColor = Ink;
                b.FlatAppearance.BorderColor = Muted;
                b.FlatAppearance.BorderSize = Math.Max(1, S(1));
                b.FlatAppearance.MouseOverBackColor = Panel;
                b.FlatAppearance.MouseDownBackColor = Panel;
            }
        }

        public static Button StopButton(string text, Font font) {
            // Builds on the secondary style and then recolors the text and border in red with a
            // border at least 2 pixels wide, again after BigButton restyles it on EnabledChanged.
            Button b = BigButton(text, false, font);
            EventHandler red = delegate(object s, EventArgs e) {
                b.ForeColor = Danger;
                b.FlatAppearance.BorderColor = Danger;
                b.FlatAppearance.BorderSize = Math.Max(2, S(2));
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(0xFD, 0xED, 0xEB);
            };
            red(b, EventArgs.Empty);
            b.EnabledChanged += red;
            return b;
        }

        // 화면 하단의 버전 글.
        public static string FooterText() {
            return "배포용 v32 · 엔진 RustDesk 1.5.3-jk22-npvf2";
        }

        public static bool CopyText(string text) {
            // With copy set to true the text stays on the clipboard after the program exits; the
            // call retries 5 times, 100 ms apart, and any failure becomes false.
            try { Clipboard.SetDataObject(text, true, 5, 100); return true; } catch (Exception) { return false; }
        }
        public static string ReadClipboardText() {
            try {
                // No text on the clipboard and a clipboard error both give null.
                return Clipboard.ContainsText() ? Clipboard.GetText() : null;
            } catch (Exception) { return null; }
        }
    }

    // ─────────────────────────── 번호 ───────────────────────────
    // ID에서 공백·줄바꿈·하이픈·마침표·괄호를 지운다.
    internal static class IdText {
        /// <summary>
        /// Besides whitespace, this also strips no-break, zero-width and ideographic spaces and the
        /// range of hyphen and dash characters, so "123 456-789" becomes "123456789".
        /// </summary>
        static readonly Regex Strip = new Regex(@"[\s\u00A0\u200B\u3000\-‐-―−\.\(\)]");
        /// <summary>
        /// Only ASCII digits match, so after stripping "12-34" becomes "1234" and is rejected as
        /// too short, and full-width digits are rejected as well.
        /// </summary>
        static readonly Regex Valid = new Regex(@"^[0-9]{9,10}$");
        public static string Normalize(string raw) {
            if (raw == null) return null;
            string s = Strip.Replace(raw, "");
            // 허용은 "9~10자리 숫자 전체"다.
            if (!Valid.IsMatch(s)) return null;
            return s;
        }
    }

    // ─────────────────────────── 중계 서버 ───────────────────────────
    internal static class Broker {
        public const string AgentVer = "agent-v24";
        public const string CustomerVer = "customer-v24";
        static readonly Uri origin;
        /// <summary>
        /// Gives scheme, host and port with no trailing slash.
        /// </summary>
        public static string Url { get { return origin.GetLeftPart(UriPartial.Authority); } }
        /// <summary>
        /// The same 8192-byte ceiling bounds the serialized request and the response body read
        /// below.
        /// </summary>
        const int Limit = 8192;
        public static string Ver;

        static Uri CheckOrigin(string text) {
            Uri u;
            // Only a bare https origin passes; a throw here comes from the static constructor, so
            // any use of Broker then fails with TypeInitializationException.
            if (!Uri.TryCreate(text, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(u.UserInfo) || u.AbsolutePath != "/"
                || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
                throw new InvalidOperationException("빌드 서버 주소가 https 원점이 아닙니다.");
            return u;
        }

        static Broker() {
            origin = CheckOrigin("https://support.example:8443/");
            // If the runtime rejects the combined protocol value, only TLS 1.2 is set.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        }

        public static Dictionary<string, object> Post(string path, Dictionary<string, object> body) {
            return Post(path, body, null);
        }

        // 본문에 버전을 넣어 JSON으로 보내고, 응답 JSON에 상태 코드를 "_status"로 붙여 돌려준다.
        public static Dictionary<string, object> Post(string path, Dictionary<string, object> body, string bearer) {
            byte[] json = null;
            try {
                // 같은 원점의 /v1/ 경로만 보낸다.
                Uri u;
                // The path is resolved against the origin and must still point at the same https
                // host and port with no query or fragment, so "/v1/x" becomes the origin plus
                // "/v1/x".
                if (path == null || !path.StartsWith("/v1/", StringComparison.Ordinal)
                    || !Uri.TryCreate(origin, path, out u)
                    || u.Scheme != Uri.UriSchemeHttps || u.Host != origin.Host
                    || u.Port != origin.Port || u.Query.Length != 0 || u.Fragment.Length != 0) return null;
                if (Ver == null) return null;   // 버전을 정하기 전에는 보내지 않는다
                // The caller's dictionary is copied so adding ver leaves it unchanged; any "ver"
                // key the caller sent is overwritten.
                var b = body != null ? new Dictionary<string, object>(body) : new Dictionary<string, object>();
                b["ver"] = Ver;
                var ser = new JavaScriptSerializer { MaxJsonLength = Limit, RecursionLimit = 16 };
                json = Encoding.UTF8.GetBytes(ser.Serialize(b));
                // UTF-8 bytes can outnumber characters, so the size is checked again after
                // encoding.
                if (json.Length > Limit) return null;        // 너무 큰 본문은 보내지 않는다
                HttpWebRequest q = (HttpWebRequest)WebRequest.Create(u);
                q.Method = "POST"; q.ContentType = "application/json; charset=utf-8";
                q.Accept = "application/json";
                // With redirects off a 3xx arrives as a response, which the status check below
                // rejects.
                q.AllowAutoRedirect = false;
                q.Timeout = q.ReadWriteTimeout = 4000; q.KeepAlive = false;
                if (bearer != null) q.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
                q.ContentLength = json.Length;
                using (Stream s = q.GetRequestStream()) s.Write(json, 0, json.Length);
                HttpWebResponse r;
                // A 4xx or 5xx throws with its response attached, so the error's JSON body is
                // still read and handed back with its status.
                try { r = (HttpWebResponse)q.GetResponse(); }
                catch (WebException ex) { r = ex.Response as HttpWebResponse;   // 오류 응답의 본문도 읽는다
                    if (r == null) return null; }
                using (r) {
                    int status = (int)r.StatusCode;
                    // Below 200 and 300 to 399 give null, while 2xx and 400 and up go on, so a
                    // JSON reply with 409 comes back with _status 409.
                    if (status < 200 || status >= 300 && status < 400) return null;
                    // 자료 종류가 JSON이 아니면 버린다
                    if (r.ContentType == null || !r.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) return null;
                    using (Stream rs = r.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream()) {
                        byte[] buf = new byte[1024]; int n;
                        while ((n = rs.Read(buf, 0, buf.Length)) > 0) {
                            // Reading stops with null as soon as the body would pass 8192 bytes,
                            // before the whole reply is buffered.
                            if (ms.Length + n > Limit) return null;
                            ms.Write(buf, 0, n);
                        }
                        string text = Encoding.UTF8.GetString(ms.ToArray());
                        // JSON that is not an object, or JSON that cannot be parsed, throws here
                        // and the outer catch turns it into null.
                        var d = ser.Deserialize<Dictionary<string, object>>(text);
                        if (d != null) d["_status"] = status;
                        return d;
                    }
                }
            } catch (Exception) { return null; }
            finally { if (json != null) Array.Clear(json, 0, json.Length); }
        }

        // 본문 짓기: Broker.Body("a",1,"b","x")
        public static Dictionary<string, object> Body(params object[] kv) {
            var d = new Dictionary<string, object>();
            // Keys and values alternate; a trailing unpaired element is ignored, a repeated key
            // keeps its last value, and a key that is not a string throws InvalidCastException.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }
        public static string S(Dictionary<string, object> d, string k) {
            object v;
            // A JSON true becomes the boolean true, whose ToString is "True"; IsOk depends on
            // that.
            return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : null;
        }
        /// <summary>
        /// True only when "ok" is boolean true or the exact string "True"; a missing key, null or a
        /// false value gives false.
        /// </summary>
        public static bool IsOk(Dictionary<string, object> d) { return d != null && S(d, "ok") == "True"; }
        public static Dictionary<string, object> Sub(Dictionary<string, object> d, string k) {
            object v;
            // The serializer returns JSON objects as Dictionary<string, object>, so a nested
            // object comes back and anything else gives null.
            return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }
    }

    // ─────────────────────────── 원격 지원 서버 ───────────────────────────
    internal static class RdServer {
        const string Host = "rendezvous.example";
        const string PublicKey = "YOUR_SERVER_PUBLIC_KEY";

        /// <summary>
        /// True when Host is non-empty.
        /// </summary>
        public static bool Custom { get { return Host.Length > 0; } }
        /// <summary>
        /// Does nothing when Custom is false; otherwise it needs a public key and points both the
        /// rendezvous and the relay setting at the same host.
        /// </summary>
        public static void AddTo(IDictionary<string, string> options) {
            if (!Custom) return;
            if (PublicKey.Length == 0) throw new InvalidOperationException("RustDesk 서버 공개키가 빌드에 없습니다.");
            options["custom-rendezvous-server"] = Host;
            options["relay-server"] = Host;
            options["key"] = PublicKey;
        }
    }
}
