/*
 * Builds the open-source notice link that other windows embed and the single notice window it
 * opens. The link opens the window on click, Enter or Space and passes itself along so focus can
 * return to it on close. Show keeps at most one window through the static open field and switches
 * its text box between the notice and the embedded licence text. It also copies the source
 * address. The static returning flag links the link's focus handler to the window's close
 * handler.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace QuareVik {
    // GNU AGPL v3는 이용자에게 소스 코드를 쉽고 무료로 제공하라고 합니다.
    // 그래서 우리 창마다 #opensource 로 연결되는 글자를 붙이고, 거기서 바로 그 안내를 엽니다.
    internal static class OssNotice {
        public const string LinkText = "오픈소스 안내 (라이선스·소스 코드)";
        public const string SourcePage = "https://remote-help.example/remote-support#opensource";

        public static string NoticeText() {
            return
                "이 프로그램에 들어 있는 원격 엔진: RustDesk 1.5.3-jk22-npvf2\r\n" +
                "RustDesk 1.5.3을 JK컴퓨터가 " + ModifiedOn + "에 수정한 것입니다.\r\n" +
                "(수정 내용: 상담원이 관리자 계정 정보를 보내 권한을 올리는 요청을 거부)\r\n\r\n" +
                "저작권: RustDesk " + UpstreamCopyright + "\r\n" +
                "라이선스: GNU Affero General Public License v3 (AGPL v3)\r\n" +
                "이 라이선스의 조건에 따라 누구나 이 엔진을 사용·수정·재배포할 수 있습니다.\r\n\r\n" +
                "이 소프트웨어는 어떠한 보증도 없이 제공됩니다. 자세한 내용은 라이선스 전문을 보십시오.\r\n\r\n" +
                "소스 코드(로그인 없이 받을 수 있음):\r\n" + SourcePage + "\r\n\r\n" +
                "엔진 파일: rustdesk-1.5.3-jk22-npvf2-x86_64.exe\r\n" +
                "엔진 SHA-256: 2C39A692AEEED966ED7316734F27C0944AB9F86C43348F766C98370C87369248";
        }

        public const string UpstreamCopyright = "Copyright © 2026 Purslane Tech Pte. Ltd.";
        public const string ModifiedOn = "2026-11-20";

        // 같은 exe 안에 들어 있는 전문을 읽습니다. 파일이 따로 떨어지지 않아 옮겨도 따라갑니다.
        public static string LicenseText() {
            // Any failure, including a missing resource, gives null, which the licence button
            // turns into a message naming SourcePage.
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SOLLAZO.License")) {
                    if (s == null) return null;
                    // Turning CRLF into LF first means text that already uses CRLF does not become
                    // CR CR LF.
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                        // 원본 줄바꿈(LF)을 Windows 줄바꿈(CRLF)으로 맞춥니다.
                        return r.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
                }
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// owner may be null. The link still opens the notice, but the focus clearing,
        /// owner-closing tracking and focus return are all skipped.
        /// </summary>
        public static LinkLabel MakeLink(Form owner) {
            LinkLabel l = new LinkLabel();
            l.Text = LinkText;
            l.Font = Brand.F(8.5f);
            l.AutoSize = true;
            // 눌렀다는 표시가 사라지지 않게 방문한 색도 같은 색으로 둡니다.
            l.LinkColor = Brand.AccentDark;
            l.ActiveLinkColor = Brand.Accent;
            l.VisitedLinkColor = Brand.AccentDark;
            // 그 칸만 밑줄을 없애면 어디에 와 있는지 보이지 않으니 항상 밑줄을 유지합니다.
            l.LinkBehavior = LinkBehavior.AlwaysUnderline;
            l.TabStop = true;
            l.UseMnemonic = false;
            l.Margin = new Padding(0, Brand.S(2), 0, 0);
            l.AccessibleName = LinkText;
            l.AccessibleDescription = "Enter 또는 Space로 엽니다";
            // The link passes itself as backTo so closing the window can return focus to it.
            l.LinkClicked += delegate { Show(owner, l); };
            l.KeyDown += delegate (object s, KeyEventArgs e) {
                // Enter는 기본 동작이 이미 엽니다. Space로도 열리게 합니다.
                if (e.KeyCode != Keys.Space || e.Alt || e.Control) return;
                // Shift+Space still opens the notice; Alt and Control combinations were already
                // let through above.
                e.Handled = true; e.SuppressKeyPress = true;
                Show(owner, l);
            };
            // Tab이나 마우스로 들어온 것이 아니면 연결에 초점이 남지 않게 비웁니다.
            l.Enter += delegate {
                // returning is true only while the closing notice window focuses this link, so
                // that return is left alone.
                if (returning) return;
                // The high bit of GetKeyState is set while Tab is down, which marks focus that
                // arrived by keyboard.
                bool viaTab = (GetKeyState(VK_TAB) & 0x8000) != 0;
                bool viaMouse = Control.MouseButtons != MouseButtons.None;
                if (viaTab || viaMouse || owner == null || owner.IsDisposed || !owner.IsHandleCreated) return;
                // The clear is posted so it runs after the current focus change. It acts only if
                // the link is still active, so a later move elsewhere is not undone.
                owner.BeginInvoke((MethodInvoker)delegate {
                    if (!owner.IsDisposed && owner.ActiveControl == l) owner.ActiveControl = null;
                });
            };
            return l;
        }

        // 이미 열려 있으면 그 창을 맨 앞으로 가져옵니다. 여러 개 뜨지 않게요.
        static Form open;
        static bool returning;        // 닫히며 연결로 돌려보낼 때는 Enter를 다시 막지 않음

        /// <summary>
        /// Only the link's Enter handler uses this.
        /// </summary>
        [DllImport("user32.dll")] static extern short GetKeyState(int vk);
        const int VK_TAB = 0x09;

        public static void Show(Form owner) { Show(owner, null); }

        public static void Show(Form owner, Control backTo) {
            // A second request only brings the existing window forward. Its owner and backTo are
            // ignored, so focus later returns to the first caller's link.
            if (open != null && !open.IsDisposed) { open.Activate(); return; }
            Form f = new Form();
            f.Text = "오픈소스 안내 - BRANORIX 원격지원";
            f.Icon = Brand.AppIcon();
            f.BackColor = Brand.Back;
            f.ForeColor = Brand.Ink;
            f.Font = Brand.F(10f);
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false; f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.CenterParent;
            // AutoSize with GrowAndShrink fits the form to the panel instead of to a fixed size.
            f.AutoScaleMode = AutoScaleMode.None;
            f.AutoSize = true; f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // KeyPreview lets the form's KeyDown see Esc before the focused text box or button
            // does.
            f.KeyPreview = true;
            // Copying TopMost keeps the notice from opening behind a topmost owner.
            if (owner != null) f.TopMost = owner.TopMost;

            FlowLayoutPanel body = new FlowLayoutPanel();
            body.FlowDirection = FlowDirection.TopDown;
            // With wrapping off, all controls stay in one column whose size sets the form's size.
            body.WrapContents = false;
            body.AutoSize = true;
            body.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            body.Padding = new Padding(Brand.S(20), Brand.S(16), Brand.S(20), Brand.S(16));
            body.BackColor = Brand.Back;

            Label title = Brand.Text("오픈소스 안내", Brand.F(13, FontStyle.Bold), Brand.Ink);
            body.Controls.Add(title);

            // 여기서 가장 긴 글이라 별도 TextBox로 두고, Tab은 이동으로, Esc는 닫기로 가게 합니다.
            TextBox box = new TextBox();
            box.Multiline = true;
            box.ReadOnly = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.WordWrap = true;
            box.BackColor = Brand.Panel;   // 창 배경과 같으면 여기만 빠진 것처럼 보인다
            box.ForeColor = Brand.Ink;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Font = Brand.F(9.5f);
            box.Size = new Size(Brand.ContentWidth, Brand.S(300));
            box.TabStop = true;
            box.AcceptsTab = false;        // Tab은 탭 문자가 아니라 이동
            box.AccessibleName = "오픈소스 안내 내용";
            box.Text = NoticeText();
            // 여기는 고르는 곳이 아니라 읽는 곳이니,
            // Tab으로 들어와도 눌러 놓은 듯 보이지 않게 선택을 없앤 채 둡니다.
            box.Enter += delegate { box.SelectionLength = 0; };
            body.Controls.Add(box);

            Label hint = Brand.Text("Tab으로 이동 · Esc로 닫기", Brand.F(8.5f), Brand.Muted);
            hint.Margin = new Padding(0, Brand.S(4), 0, 0);

            Label copied = Brand.Text("", Brand.F(8.5f), Brand.Muted);
            copied.Margin = new Padding(0, Brand.S(2), 0, 0);

            Button license = Brand.BigButton("라이선스 전문 보기", false, Brand.F(10.5f, FontStyle.Bold));
            Button copy = Brand.BigButton("소스 안내 주소 복사", false, Brand.F(10.5f));
            Button close = Brand.BigButton("닫기", false, Brand.F(10.5f));
            license.TabStop = true; copy.TabStop = true; close.TabStop = true;
            // This flag is local to each window, so every new window starts on the notice.
            bool showingLicense = false;
            license.Click += delegate {
                showingLicense = !showingLicense;
                if (showingLicense) {
                    string t = LicenseText();
                    // If the licence can't be read, the box shows where to find it instead of
                    // staying empty.
                    box.Text = (t != null) ? t : "라이선스 전문을 불러오지 못했습니다. " + SourcePage + " 에서 볼 수 있습니다.";
                    license.Text = "안내로 돌아가기";
                } else {
                    box.Text = NoticeText(); license.Text = "라이선스 전문 보기";
                }
                // 글자가 바뀌면 선택과 스크롤 자리가 엉뚱한 데가 됩니다. 맨 앞으로 되돌려 둡니다.
                box.SelectionStart = 0; box.SelectionLength = 0; box.ScrollToCaret();
            };
            copy.Click += delegate {
                // The address appears in both messages so it can still be copied by hand when the
                // clipboard fails.
                copied.Text = Brand.CopyText(SourcePage)
                    ? "주소를 복사했습니다: " + SourcePage
                    : "복사하지 못했습니다. 주소: " + SourcePage;
            };
            close.Click += delegate { f.Close(); };

            // Esc로 닫습니다.
            f.KeyDown += delegate (object s, KeyEventArgs e) {
                // Only a plain Esc closes the window.
                if (e.KeyCode != Keys.Escape || e.Alt || e.Control || e.Shift) return;
                e.Handled = true; e.SuppressKeyPress = true; f.Close();
            };
            // The order of adding sets both layout and tab order: title, text, licence, copy,
            // close, then the hint and copy status.
            body.Controls.Add(license);
            body.Controls.Add(copy); body.Controls.Add(close); body.Controls.Add(hint); body.Controls.Add(copied);
            f.Controls.Add(body);
            // 처음엔 내용 칸에 들어가 있게 하고 선택은 없앱니다.
            f.Shown += delegate { f.ActiveControl = box; box.SelectionStart = 0; box.SelectionLength = 0; };
            f.FormClosed += delegate (object s, FormClosedEventArgs e) {
                // open is cleared only if it still points at this window, so a newer window isn't
                // lost.
                if (open == f) open = null;
                // 주인 창이 닫히면서 이 창을 닫는 중이면 돌아갈 곳이 없습니다.
                if (e.CloseReason != CloseReason.FormOwnerClosing && owner != null && !owner.IsDisposed && owner.Visible && !owner.Disposing
                    && backTo != null && !backTo.IsDisposed && backTo.Visible) {
                    // 안내를 열었던 곳으로 초점을 돌려줍니다.
                    returning = true;
                    // returning wraps Focus so the link's Enter handler keeps the focus just
                    // restored. The finally block resets the flag even if activation throws.
                    try { owner.Activate(); backTo.Focus(); }
                    finally { returning = false; }
                }
            };
            // open is set before showing, so a request made during Show activates this window
            // rather than creating another.
            open = f;
            // Show is modeless and returns at once. With a live owner, the notice stays above it;
            // otherwise it opens as a top-level window.
            if (owner != null && !owner.IsDisposed) f.Show(owner); else f.Show();
        }
    }
}
