// The open-source notice from the customer window, and the fit to a small screen.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using QuareVik;
using Xunit;

public class NoticeAndFitTests
{
    /// <summary>
    /// Calls a protected On… handler by reflection, matching the exact argument type, to simulate
    /// input without a real click or key press. It touches controls, so the tests run it through
    /// w.Do.
    /// </summary>
    static void Raise(Control c, string method, EventArgs e)
    {
        c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
    }

    /// <summary>
    /// Matches notice windows by the start of their title. Callers read OpenForms on the window
    /// thread through w.On.
    /// </summary>
    static Form[] Notices() { return Application.OpenForms.Cast<Form>().Where(f => f.Text.StartsWith("오픈소스 안내")).ToArray(); }

    [Fact]
    public void TheNoticeOpensOnceTogglesTheLicenceCopiesAndReturnsFocus()
    {
        Env.Fresh(null, null);
        using (new BrokerStandIn())
        using (var w = new Window())
        {
            Assert.True(w.WaitState("선택", 30));
            LinkLabel link = w.On(() => w.Form.Controls[0].Controls.OfType<LinkLabel>().Single());
            // A click and then a Space press both try to open the notice. The Single() below fails
            // if the second one opened another window.
            w.Do(() => Raise(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0])));
            w.Do(() => Raise(link, "OnKeyDown", new KeyEventArgs(Keys.Space)));
            Form notice = w.On(() => Notices().Single());
            TextBox box = w.On(() => notice.Controls[0].Controls.OfType<TextBox>().Single());
            // Buttons and labels are taken in Controls order. buttons[0] toggles between the
            // notice and the licence text, buttons[1] copies the source address, and the last
            // label shows the copy result.
            Button[] buttons = w.On(() => notice.Controls[0].Controls.OfType<Button>().ToArray());
            Label copied = w.On(() => notice.Controls[0].Controls.OfType<Label>().Last());

            // PerformClick runs through the button's Invoke, because the notice lives on the
            // window thread.
            buttons[0].Invoke((MethodInvoker)buttons[0].PerformClick);
            Assert.StartsWith("GNU AFFERO GENERAL PUBLIC LICENSE\r\nVersion 3, 19 November 2007", w.On(() => box.Text));
            Assert.Equal("안내로 돌아가기", w.On(() => buttons[0].Text));
            buttons[0].Invoke((MethodInvoker)buttons[0].PerformClick);
            Assert.Equal(OssNotice.NoticeText(), w.On(() => box.Text));

            buttons[1].Invoke((MethodInvoker)buttons[1].PerformClick);
            Assert.Equal(OssNotice.SourcePage, w.On(() => Brand.ReadClipboardText()));
            Assert.Equal("주소를 복사했습니다: " + OssNotice.SourcePage, w.On(() => copied.Text));

            // Escape closes the notice and focus must go back to the link. Enter then opens
            // exactly one notice again.
            w.Do(() => Raise(notice, "OnKeyDown", new KeyEventArgs(Keys.Escape)));
            Assert.Empty(w.On(Notices));
            Assert.Same(link, w.On(() => w.Form.ActiveControl));

            w.Do(() => Raise(link, "OnKeyDown", new KeyEventArgs(Keys.Enter)));
            Assert.Single(w.On(Notices));
        }
    }

    [Fact]
    public void OnASmallScreenTheWindowIsCompactedThenScrollsInsideIt()
    {
        Env.Fresh(null, null);
        // Notes the size of today's session log before the start, so the test reads only the lines
        // this run appends.
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareVik", "logs", "session-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        long from = File.Exists(log) ? new FileInfo(log).Length : 0;
        // Takes the first display number from 120 upward that has no lock file, and starts a
        // 640x480 virtual display on it.
        int n = 120;
        while (File.Exists("/tmp/.X" + n + "-lock")) n++;
        using (new BrokerStandIn())
        using (Process x = Process.Start("Xvfb", ":" + n + " -screen 0 640x480x24 -nolisten tcp"))
        {
            Env.WaitFor(() => File.Exists("/tmp/.X11-unix/X" + n), 10);
            // The built program runs as its own process with DISPLAY set, so it sees the small
            // screen when it starts.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Env.Root, "src", "bin", "Debug", "net48", "QuareVik.exe") + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["DISPLAY"] = ":" + n;
            Process program = Process.Start(psi);
            try
            {
                // Opens the log with FileShare.ReadWrite because the program keeps it open for
                // writing.
                Func<string> lines = () => { using (var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { fs.Seek(from, SeekOrigin.Begin); return new StreamReader(fs).ReadToEnd(); } };
                Assert.True(Env.WaitFor(() => lines().Contains("화면 맞춤 스크롤 적용"), 40), lines());
                string text = lines();
                // The shrink step must be logged before the scroll step.
                Assert.True(text.IndexOf("화면 맞춤 축소 적용") < text.IndexOf("화면 맞춤 스크롤 적용"));
                // Captures the size after fitting and requires the work area to be logged as
                // 640x480. Both sizes must fit inside it: 620x470 passes, 700x470 fails.
                Match m = Regex.Match(text, @"스크롤 적용: .*적용 후 (\d+)x(\d+), 작업 영역 640x480");
                Assert.True(m.Success, text);
                Assert.True(int.Parse(m.Groups[1].Value) <= 640 && int.Parse(m.Groups[2].Value) <= 480, m.Value);
            }
            finally { program.Kill(); x.Kill(); Env.Fresh(null, null); }
        }
    }
}
