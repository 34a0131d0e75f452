// Single instance, start checks, broker check at load, preparing the engine.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using QuareVik;
using Xunit;

public class StartTests
{
    /// <summary>
    /// Seeds a server option and an enc_id line, so the test can check that both files come back
    /// exactly as they were.
    /// </summary>
    const string Options = "[options]\ncustom-rendezvous-server = 'mine.example'\n", Id = "id = '987654321'\nenc_id = 'x'\n";

    [Fact]
    public void ASecondCopyDoesNotGetTheInstanceLock()
    {
        // The first call in the process takes the lock and the second is refused.
        Assert.True(Startup.AcquireSingleInstance());
        Assert.False(Startup.AcquireSingleInstance());
    }

    [Fact]
    public void StartChecksRefuseOrRecoverAnEarlierRun()
    {
        Env.Fresh(Options, Id);
        var original = Env.Snapshot();

        // A service key under HKLM makes Prepare refuse with the install message. The finally
        // block deletes the key so the later checks do not see it.
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\RustDesk")) { }
        try { Assert.Contains("설치(서비스 등록)", Startup.Prepare()); }
        finally { Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\RustDesk"); }

        // An earlier run that ended without cleaning up: its marker, backups and engine are left.
        RdConfig.Apply(new System.Collections.Generic.Dictionary<string, string> { { "id-whitelist", "0" } });
        RdConfig.InjectSessionId();
        string engine = Engine.EnsureExtracted();
        Engine.Start(engine, "");
        Assert.True(Env.WaitFor(() => Owned.AliveWithStart().Count == 1, 10));
        RdConfig.UpdatePids(Owned.AliveWithStart());
        Assert.Null(Startup.Prepare());
        Assert.Equal(0, Proc.CountAnyEngine());
        Assert.Equal(original, Env.Snapshot());

        // Any engine running, even one not in a marker, refuses the start.
        Engine.Start(engine, "");
        Assert.True(Env.WaitFor(() => Proc.CountAnyEngine() == 1, 10));
        Assert.Contains("이미 실행 중인 RustDesk", Startup.Prepare());
        Assert.True(Owned.KillAndConfirm());

        // A marker that cannot be read refuses the start and nothing is touched.
        RdConfig.Apply(new System.Collections.Generic.Dictionary<string, string>());
        File.WriteAllText(Env.Config("jk-remote-active.txt"), "ver=5\nbackup=7\n");
        var broken = Env.Snapshot();
        Assert.Contains("되돌리지 못해", Startup.Prepare());
        Assert.Equal(broken, Env.Snapshot());
    }

    [Theory]
    [InlineData("--ver customer-v25", "이전 버전")]
    [InlineData(null, "안전하게 연결할 수 없어")]
    public void ABrokerRefusalClosesTheWindowAndChangesNothing(string brokerArgs, string message)
    {
        Env.Fresh(Options, Id);
        var before = Env.Snapshot();
        // Passing null to using is legal and disposes nothing. With no broker running the
        // connection fails, which gives the second message.
        using (brokerArgs == null ? null : new BrokerStandIn(brokerArgs))
        using (var w = new Window())
        {
            Assert.Contains(message, w.Message(30));
            Assert.True(w.WaitClosed(10));
        }
        Assert.Equal(before, Env.Snapshot());
        Assert.Equal(0, Proc.CountAnyEngine());
    }

    [Fact]
    public void TheEngineRunsLockedDownUntilTheWindowCloses()
    {
        Env.Fresh(Options, Id);
        var before = Env.Snapshot();
        using (new BrokerStandIn())
        using (var w = new Window())
        {
            Assert.True(w.WaitState("선택", 30));
            Assert.Equal("상담원 번호를 눌러 주세요", w.Text("idLabel"));
            // While the window is open, the countdown reads 9:5x, one engine runs with the
            // settings locked down, the backup keeps the original hash, the marker exists and the
            // shown ID matches the engine's own.
            Assert.Contains("9:5", w.Text("statusLabel"));
            Assert.Equal("없음", Brand.FitMode);
            Assert.Single(Owned.AliveWithStart());
            string options = File.ReadAllText(Env.Config("RustDesk2.toml"));
            Assert.Contains("id-whitelist = '0'", options);
            Assert.Contains("enable-keyboard = 'N'", options);
            Assert.Equal(before["RustDesk2.toml"], Engine.Sha256OfFile(Env.Config("RustDesk2.toml.jk-backup")));
            Assert.True(File.Exists(Env.Config("jk-remote-active.txt")));
            Assert.Equal(w.Field("shownId"), Engine.QueryId(Path.Combine(Env.Root, "engine", Engine.FileName)));

            w.Do(() => w.Form.Close());
            Assert.True(w.WaitClosed(20));
        }
        Assert.Equal(before, Env.Snapshot());
        Assert.Equal(0, Proc.CountAnyEngine());
    }
}
