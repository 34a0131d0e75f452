// A session through the window's buttons and timer, the broker and engine stand-ins.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using QuareVik;
using Xunit;

public class SessionTests
{
    /// <summary>
    /// Options and Id seed the two config files before every window. AgentEngine is the engine ID
    /// the agent claims with, and it is what id-whitelist must hold after Allow.
    /// </summary>
    const string Options = "[options]\ncustom = 'a'\n", Id = "id = '987654321'\n", AgentEngine = "555666777";

    static Window Open()
    {
        Env.Fresh(Options, Id);
        var w = new Window();
        Assert.True(w.WaitState("선택", 30));
        return w;
    }

    /// <summary>
    /// The check number is the last space-separated word of idLabel: "1번 상담원 · 확인 번호 4821" gives
    /// "4821".
    /// </summary>
    static string Check(Window w) { return w.Text("idLabel").Split(' ').Last(); }

    static void Claim(BrokerStandIn b, Window w, int seat, string engine = AgentEngine)
    {
        // The customer always asks for seat 1. Passing another seat or engine to the agent's claim
        // produces the mismatch cases.
        w.ClickSeat(1);
        Assert.True(Broker.IsOk(b.Agent("claim", "agent_no", seat, "check", Check(w), "agent_engine", engine, "display_name", "김상담")));
    }

    // Claims seat 1, allows and waits for ready; returns the customer's engine ID.
    static string ClaimAndAllow(BrokerStandIn b, Window w)
    {
        Claim(b, w, 1);
        Assert.True(w.WaitState("허용대기", 10));
        Allow(w);
        return (string)w.Field("shownId");
    }

    static void Allow(Window w)
    {
        w.Click("primaryButton");
        // Waits for the private ready field for up to 20 seconds, which covers the settings write
        // and the engine restart.
        Assert.True(Env.WaitFor(() => (bool)w.Field("ready"), 20));
    }

    static string Ended(Window w)
    {
        // Reads and dismisses the ending box. It then requires the window to close and no engine
        // process to remain, and returns the box text.
        string m = w.Message(30);
        Assert.True(w.WaitClosed(20));
        Assert.Equal(0, Proc.CountAnyEngine());
        return m;
    }

    [Fact]
    public void ASeatRequestShowsTheCheckNumberOrItsError()
    {
        using (var b = new BrokerStandIn())
        using (var w = Open())
        {
            w.ClickSeat(1);
            Assert.Equal("요청보냄", w.State);
            Assert.Matches(@"^1번 상담원 · 확인 번호 [0-9]{4}$", w.Text("idLabel"));
            // The countdown starts at 3:00, so 2:50 to 2:59 is also accepted, leaving ten seconds
            // of slack.
            Assert.Matches(@"· (3:00|2:5[0-9]) 남음$", w.Text("statusLabel"));
            w.Click("cancelButton");
            w.ClickSeat(5);
            Assert.StartsWith("5번 상담원에게 지금 열린 상담이 없습니다", w.Text("noteLabel"));
            // Four more request and cancel cycles on seat 2. The next request on seat 3 is refused
            // as too frequent, and the window stays at "선택".
            for (int i = 0; i < 4; i++) { w.ClickSeat(2); w.Click("cancelButton"); }
            w.ClickSeat(3);
            Assert.Equal("선택", w.State);
            Assert.StartsWith("요청이 너무 잦습니다", w.Text("noteLabel"));
            // Kills the broker in the middle of the test, so the next request cannot connect. The
            // using block disposes it again without harm.
            b.Dispose();
            w.ClickSeat(1);
            Assert.StartsWith("상담 서버에 연결하지 못했습니다", w.Text("noteLabel"));
        }
    }

    [Fact]
    public void ACodeRequestShowsTheCodeAndCopiesIt()
    {
        using (new BrokerStandIn())
        using (var w = Open())
        {
            w.Click("codeButton");
            Assert.Equal("코드", w.State);
            string shown = w.Text("idLabel");
            Assert.Matches(@"^[0-9]{3} [0-9]{3}$", shown);
            Assert.Matches(@"유효 시간 (5:00|4:5[0-9]) 남음$", w.Text("statusLabel"));
            w.Click("primaryButton");
            Assert.StartsWith("복사됨", w.On(() => w.Control<Button>("primaryButton").Text));
            // The clipboard holds the code without its space, and the button label returns to "코드
            // 복사" within 4 seconds.
            Assert.Equal(shown.Replace(" ", ""), w.On(() => Brand.ReadClipboardText()));
            Assert.True(Env.WaitFor(() => w.On(() => w.Control<Button>("primaryButton").Text) == "코드 복사", 4));
        }
    }

    [Fact]
    public void CancelGoesBackToTheChoiceAndClosesTheRequest()
    {
        using (var b = new BrokerStandIn())
        using (var w = Open())
        {
            w.ClickSeat(1);
            w.Click("cancelButton");
            Assert.Equal("선택", w.State);
            // Cancel sends exactly one close call with the reason customer_cancel and clears
            // reqId.
            Assert.Contains("\"reason\": \"customer_cancel\"", b.Calls("/v1/customer/close").Single());
            Assert.Null(w.Field("reqId"));
        }
    }

    [Fact]
    public void PollOutcomesMoveTheScreenOrEndTheSession()
    {
        // The shortened code lifetime lets the expiry note appear within the test's 10-second
        // wait.
        using (var b = new BrokerStandIn("--code-ttl 3"))
        {
            using (var w = Open())
            {
                w.ClickSeat(1);
                b.Agent("reject", "req_id", w.Field("reqId"));
                Assert.True(Env.WaitFor(() => w.Text("noteLabel").StartsWith("상담원이 이 요청을 받지 않았습니다"), 10));
                Assert.Equal("선택", w.State);
                w.ClickSeat(1);
                b.Agent("close", "req_id", w.Field("reqId"));
                Assert.True(Env.WaitFor(() => w.Text("noteLabel").StartsWith("상담 요청이 닫혔습니다"), 10));
                w.Click("codeButton");
                Assert.True(Env.WaitFor(() => w.Text("noteLabel").StartsWith("코드 유효 시간이 지났습니다"), 10));
                Claim(b, w, 1);
                Assert.True(w.WaitState("허용대기", 10));
                Assert.Equal("1번 상담원(김상담)", w.Text("idLabel"));
            }
            using (var w = Open())
            {
                // The agent claims seat 2 while the customer chose seat 1, so the session ends.
                // The next window claims with the engine "12345" and also ends.
                Claim(b, w, 2);
                Assert.StartsWith("고객님이 선택한 상담원과 다른", Ended(w));
            }
            using (var w = Open())
            {
                Claim(b, w, 1, "12345");
                Assert.StartsWith("상담원 정보를 확인하지 못해", Ended(w));
            }
            using (var w = Open())
            {
                w.ClickSeat(1);
                // Losing the broker while a request is open ends the session.
                b.Dispose();
                Assert.StartsWith("BRANORIX 상담 서버와 연결이 끊겨", Ended(w));
            }
        }
    }

    [Fact]
    public void AllowWritesTheSessionSettingsRestartsAndReportsReady()
    {
        using (var b = new BrokerStandIn())
        using (var w = Open())
        {
            Claim(b, w, 1);
            Assert.True(w.WaitState("허용대기", 10));
            // Takes the single engine's PID before Allow. A different PID afterwards shows the
            // engine was restarted.
            int before = Owned.AliveWithStart().Single().Key;
            Allow(w);
            string options = File.ReadAllText(Env.Config("RustDesk2.toml"));
            Assert.Contains("id-whitelist = '" + AgentEngine + "'", options);
            foreach (string k in CustomerForm.SessionGrantKeys) Assert.Contains(k + " = 'Y'", options);
            foreach (string k in CustomerForm.SessionKeepOffKeys) Assert.Contains(k + " = 'N'", options);
            string[] id = File.ReadAllLines(Env.Config("RustDesk.toml"));
            Assert.Matches("^salt = '[A-Za-z0-9]{24}'$", id[0]);
            Assert.StartsWith("password = '01", id[1]);
            Assert.NotEqual(before, Owned.AliveWithStart().Single().Key);
            // The proof sent with ready must be 44 characters long and must equal what the broker
            // returns to the agent.
            string proof = Regex.Match(b.Calls("/v1/customer/ready").Single(), "\"session_proof\": \"([^\"]+)\"").Groups[1].Value;
            Assert.Equal(44, proof.Length);
            Assert.Equal(proof, Broker.S(b.Agent("proof", "req_id", w.Field("reqId")), "session_proof"));
        }
    }

    [Fact]
    public void DeclineClosesTheRequestAndEnds()
    {
        using (var b = new BrokerStandIn())
        using (var w = Open())
        {
            Claim(b, w, 1);
            Assert.True(w.WaitState("허용대기", 10));
            w.Click("cancelButton");
            Assert.StartsWith("연결을 거절했습니다", Ended(w));
            Assert.Single(b.Calls("/v1/customer/decline"));
        }
    }

    [Fact]
    public void ReapprovalRevokesAndAsksAgain()
    {
        using (var b = new BrokerStandIn())
        using (var w = Open())
        {
            ClaimAndAllow(b, w);
            // Reapproval sends the window back to "허용대기", resets id-whitelist to '0' and removes
            // the salt and password lines. The next Allow reports round 2 and the broker answers
            // ok.
            b.Agent("reapprove", "req_id", w.Field("reqId"));
            Assert.True(w.WaitState("허용대기", 10));
            Assert.StartsWith("상태: 다시 허용이 필요합니다", w.Text("statusLabel"));
            Assert.Contains("id-whitelist = '0'", File.ReadAllText(Env.Config("RustDesk2.toml")));
            Assert.DoesNotContain(File.ReadAllLines(Env.Config("RustDesk.toml")), l => l.StartsWith("salt") || l.StartsWith("password"));
            Allow(w);
            Assert.Contains("\"round\": 2", b.Calls("/v1/customer/ready").Last());
            Assert.EndsWith("200 {\"ok\": true}", b.Calls("/v1/customer/ready").Last());
        }
    }

    [Fact]
    public void OnlyOneAllowedConnectionAfterReady()
    {
        using (var b = new BrokerStandIn())
        {
            using (var w = Open())
            {
                string rd = ClaimAndAllow(b, w);
                Assert.StartsWith("accepted", Env.EngineCall("--connect " + rd + " --as " + AgentEngine));
                Assert.True(w.WaitState("수락", 10));
                Assert.Equal("원격지원 중", w.Text("idLabel"));
                Assert.True(Env.WaitFor(() => b.Calls("/v1/customer/event").Any(l => l.Contains("session_start")), 5));
                // A second connection of kind screen after the accepted one ends the session and
                // reports a second_connection event.
                Env.EngineCall("--connect " + rd + " --as " + AgentEngine + " --kind screen");
                Assert.StartsWith("추가 화면 세션을 감지해", Ended(w));
                Assert.Contains("second_connection", b.Calls("/v1/customer/event").Last());
            }
            // Reseeds the files so that the snapshot holds the seeded content. After
            // disconnecting, the config files must match that snapshot byte for byte.
            Env.Fresh(Options, Id);
            var before = Env.Snapshot();
            using (var w = Open())
            {
                string rd = ClaimAndAllow(b, w);
                Env.EngineCall("--connect " + rd + " --as " + AgentEngine);
                Assert.True(w.WaitState("수락", 10));
                Assert.StartsWith("closed", Env.EngineCall("--disconnect " + rd));
                Assert.StartsWith("상담원 연결이 끝나", Ended(w));
                Assert.Equal(before, Env.Snapshot());
            }
            using (var w = Open())
            {
                Claim(b, w, 1);
                Assert.True(w.WaitState("허용대기", 10));
                w.Click("primaryButton");
                // Connects right after the click, without waiting for ready. A connection window
                // that opens before Allow completes ends the session.
                Env.EngineCall("--connect " + w.Field("shownId") + " --as " + AgentEngine);
                Assert.StartsWith("고객님이 허용하기 전에 연결 창이 열려", Ended(w));
            }
        }
    }

    [Theory]
    [InlineData("stop", "customer_stop")]
    [InlineData("close", "window_closed")]
    [InlineData("shutdown", "window_closed")]
    public void EveryEndUndoesTheChanges(string how, string reason)
    {
        using (var b = new BrokerStandIn())
        {
            Env.Fresh(Options, Id);
            var before = Env.Snapshot();
            using (var w = new Window())
            {
                Assert.True(w.WaitState("선택", 30));
                w.ClickSeat(1);
                if (how == "stop") w.Click("stopButton");
                else if (how == "close") w.Do(() => w.Form.Close());
                else w.Do(() =>
                {
                    // The "shutdown" case sends message 0x0016 with wParam 1 straight to the
                    // protected WndProc by reflection.
                    var end = Message.Create(w.Form.Handle, 0x0016, (IntPtr)1, IntPtr.Zero);
                    typeof(CustomerForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(w.Form, new object[] { end });
                });
                // Do has waited for the handler, so the engine must be gone and every file
                // restored right after the stop, close or message.
                Assert.Equal(0, Proc.CountAnyEngine());
                Assert.Equal(before, Env.Snapshot());
                Assert.Contains("\"reason\": \"" + reason + "\"", b.Calls("/v1/customer/close").Single());
            }
        }
    }
}
