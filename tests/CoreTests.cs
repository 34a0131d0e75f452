// The program's helpers and files without a window: connection log, settings backup, IDs, secretbox.
using System;
using System.IO;
using System.Linq;
using System.Text;
using QuareVik;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CoreTests
{
    static string ConnLogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "log", "jk-conn.log");

    static void Log(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConnLogFile));
        File.AppendAllText(ConnLogFile, string.Join("", lines.Select(l => l + "\n")));
        ConnLog.ReadNew();
    }

    [Fact]
    public void ConnLogCountsConnectionsAndFlagsASecondOneOnlyWhileArmed()
    {
        ConnLog.Reset(false);
        Log("registered", "open\t1\tscreen\t111222333", "auth\t1", "auth\t1", "open\t2\tfile\t111222333");
        Assert.True(ConnLog.Registered);
        Assert.Equal(2, ConnLog.OpenedCount);
        Assert.Equal(1, ConnLog.AuthorizedCount);
        Assert.False(ConnLog.SecondRequest);
        Log("close\t1", "close\t2");
        Assert.Equal(0, ConnLog.OpenNow());

        ConnLog.Reset(true);
        Assert.False(File.Exists(ConnLogFile));
        Assert.False(ConnLog.Registered);
        Assert.Equal(0, ConnLog.OpenedCount);
        Log("open\t1\tscreen\t111222333");
        Assert.Equal(1, ConnLog.OpenNow());
        Assert.False(ConnLog.SecondRequest);
        Log("open\t2\tport\t444555666");
        Assert.True(ConnLog.SecondRequest);
        Assert.Equal("기타 연결", ConnLog.SecondKind);
        Assert.Contains("444555666", ConnLog.SecondInfo);

        ConnLog.Reset(true);
        Log("open\t1\tfile\t1", "open\t2\tscreen\t1");
        Assert.Equal("화면 세션", ConnLog.SecondKind);
        ConnLog.Reset(false);
        Assert.False(ConnLog.SecondRequest);
    }

    [Fact]
    public void ApplyInjectRestorePutsTheSettingsBackByteForByte()
    {
        string dir = Path.Combine(Path.GetTempPath(), "qv-cfg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        RdConfig.TestDir = dir;
        try
        {
            string opts = Path.Combine(dir, "RustDesk2.toml"), id = Path.Combine(dir, "RustDesk.toml");
            byte[] before = Encoding.UTF8.GetBytes("[options]\r\ncustom = 'x'\n");
            File.WriteAllBytes(opts, before);
            File.WriteAllBytes(id, Encoding.UTF8.GetBytes("id = '123456789'\npassword = 'p'\n"));
            byte[] idBefore = File.ReadAllBytes(id);

            RdConfig.Apply(new System.Collections.Generic.Dictionary<string, string> { { "id-whitelist", "0" } });
            Assert.Contains("id-whitelist = '0'", File.ReadAllText(opts));
            string sid = RdConfig.InjectSessionId();
            Assert.Matches("^[0-9]{10}$", sid);
            Assert.Equal("id = '" + sid + "'\n", File.ReadAllText(id));
            Assert.True(RdConfig.MarkerPresent);

            Assert.Null(RdConfig.Restore());
            Assert.Equal(before, File.ReadAllBytes(opts));
            Assert.Equal(idBefore, File.ReadAllBytes(id));
            Assert.False(RdConfig.MarkerPresent);
            Assert.Equal(new[] { "RustDesk.toml", "RustDesk2.toml" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));

            // Files that did not exist before are removed again.
            File.Delete(opts); File.Delete(id);
            RdConfig.Apply(new System.Collections.Generic.Dictionary<string, string>());
            RdConfig.InjectSessionId();
            Assert.Null(RdConfig.Restore());
            Assert.Empty(Directory.GetFiles(dir));
        }
        finally { RdConfig.TestDir = null; Directory.Delete(dir, true); }
    }

    [Fact]
    public void IdsAreNormalizedAndGrouped()
    {
        Assert.Equal("123456789", IdText.Normalize(" 123 456-789\n"));
        Assert.Equal("1234567890", IdText.Normalize("(123)\u00A0456.789\u20130"));
        Assert.Null(IdText.Normalize("12-34"));
        Assert.Null(IdText.Normalize("１２３４５６７８９"));
        Assert.Null(IdText.Normalize(null));
        Assert.Equal("123 456 789", RdConfig.FormatId("123456789"));
        Assert.Equal("1 234 567 890", RdConfig.FormatId("1234567890"));
    }

    static byte[] Hex(string h) { return Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray(); }

    [Fact]
    public void SecretboxMatchesThePublishedVectorAndRefusesATamperedBox()
    {
        // The XSalsa20-Poly1305 vector of the NaCl secretbox test.
        byte[] key = Hex("1b27556473e985d462cd51197a9a46c76009549eac6474f206c4ee0844f68389");
        byte[] nonce = Hex("69696ee955b62b73cd62bda875fc73d68219e0036b7a0b37");
        byte[] m = Hex("be075fc53c81f2d5cf141316ebeb0c7b5228c52a4c62cbd44b66849b64244ffce5ecbaaf33bd751a1ac728d45e6c61296cdc3c01233561f41db66cce314adb310e3be8250c46f06dceea3a7fa1348057e2f6556ad6b1318a024a838f21af1fde048977eb48f59ffd4924ca1c60902e52f0a089bc76897040e082f937763848645e0705");
        byte[] c = Hex("f3ffc7703f9400e52a7dfb4b3d3305d98e993b9f48681273c29650ba32fc76ce48332ea7164d96a4476fb8c531a1186ac0dfc17c98dce87b4da7f011ec48c97271d2c20f9b928fe2270d6fb863d51738b48eeee314a7cc8ab932164548e526ae90224368517acfeabd6bb3732bc0e9da99832b61ca01b6de56244a9e88d5f9b37973f622a43d14a6599b1f654cb45a74e355a5");
        Assert.Equal(c, RdCrypt.Seal(m, nonce, key));
        Assert.Equal(m, RdCrypt.Open(c, nonce, key));
        c[40] ^= 1;
        Assert.Null(RdCrypt.Open(c, nonce, key));
        byte[] h1 = Hex("00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff");
        Assert.Equal(h1, RdCrypt.DecStr00(RdCrypt.EncStr00(h1, key), key));
        Assert.Null(RdCrypt.DecStr00(RdCrypt.PermanentH1Storage(h1, key), key));
    }
}
