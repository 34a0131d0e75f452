// Peer password files that the agent program writes, keeps and cleans up.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using QuareVik;
using Xunit;

public class PeerAuthTests
{
    [Fact]
    public void WriteKeepAndCleanUpOnlyOurFiles()
    {
        string dir = Path.Combine(Path.GetTempPath(), "qv-peer-" + Guid.NewGuid().ToString("N"));
        // Points PeerAuth at a fresh temporary folder. The finally block resets TestCfg, so later
        // code uses the normal location.
        PeerAuth.TestCfg = dir;
        try
        {
            byte[] h1 = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            string[] names = PeerAuth.Names("123456789");
            // A five-digit ID is refused with a reason string, while the nine-digit ID is written
            // and returns null.
            Assert.Equal("형식", PeerAuth.Write("12345", h1));
            Assert.Null(PeerAuth.Write("123456789", h1));
            string body = File.ReadAllText(names[0]);
            Assert.Matches(@"^password = \[48, 48, [0-9, ]+\]\n$", body);
            Assert.Equal(body, File.ReadAllText(names[1]));
            string[] marker = File.ReadAllLines(PeerAuth.ListFile);
            // One "owned|path|…|hash" line is listed per file written, which makes two lines here.
            // A second Write before any Cleanup is refused.
            Assert.Equal(2, marker.Count(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^owned\|.+\|[0-9A-F]{8}-[0-9A-F]{16}\|[0-9a-f]{64}$")));
            Assert.Equal("이전 인증 피어 파일 정리가 끝나지 않아 쓰지 않음", PeerAuth.Write("123456789", h1));

            // While the keep loop runs, a deleted file comes back within KeepSeconds. After
            // StopKeep the file stays gone, which is checked half a second later.
            PeerAuth.StartKeep();
            File.Delete(names[1]);
            Assert.True(Env.WaitFor(() => File.Exists(names[1]), PeerAuth.KeepSeconds));
            Assert.True(PeerAuth.Rewrites > 0);
            Assert.True(PeerAuth.StopKeep());
            File.Delete(names[1]);
            Thread.Sleep(500);
            Assert.False(File.Exists(names[1]));

            // Another program's file at our path stays; a legacy entry stays listed while its file exists.
            File.WriteAllText(names[1], "[info]\nusername = 'other'\n");
            string legacy = Path.Combine(dir, "peers", "987654321.toml");
            File.WriteAllText(legacy, "x");
            File.AppendAllText(PeerAuth.ListFile, legacy + "\n");
            var r = PeerAuth.Cleanup();
            // Cleanup deletes names[0] and counts one file as not ours and the legacy line as
            // unknown. Pending stays true until the legacy file is gone, and only then is the
            // result Clean.
            Assert.True(r.Deleted == 1 && r.NotOurs == 1 && r.Unknown == 1, r.ToString());
            Assert.False(File.Exists(names[0]));
            Assert.Equal("[info]\nusername = 'other'\n", File.ReadAllText(names[1]));
            Assert.True(File.Exists(legacy));
            Assert.True(PeerAuth.Pending);

            File.Delete(legacy);
            Assert.True(PeerAuth.Cleanup().Clean);
            Assert.False(PeerAuth.Pending);
        }
        finally { PeerAuth.TestCfg = null; Directory.Delete(dir, true); }
    }
}
