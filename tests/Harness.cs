// Runs the program as Main joins it, for the tests: the broker stand-in on 8443, the customer
// window on an STA thread with its message loop, and the real message boxes read and closed here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using QuareVik;

/// <summary>
/// Shared paths and helpers for the tests. ConfigDir is the engine's config folder under the user's
/// roaming application data. Fresh deletes and rebuilds that folder, so every test that calls it
/// works on the same files.
/// </summary>
static class Env
{
    public static readonly string Root = FindRoot();
    public static readonly string ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "config");
    public static string Config(string name) { return Path.Combine(ConfigDir, name); }

    /// <summary>
    /// Walks up from the test binaries one parent at a time until it finds a folder that holds
    /// "stubs". TrimEnd('/') drops a trailing slash first, so that GetDirectoryName returns the
    /// parent and not the same folder again.
    /// </summary>
    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    // file name -> SHA-256 of every file in the engine's config folder
    public static Dictionary<string, string> Snapshot()
    {
        // Keys are bare file names and values come from Engine.Sha256OfFile. A missing folder
        // gives an empty map. GetFiles lists only top-level files, so subfolders never take part
        // when two snapshots are compared.
        var r = new Dictionary<string, string>();
        if (Directory.Exists(ConfigDir))
            foreach (string f in Directory.GetFiles(ConfigDir)) r[Path.GetFileName(f)] = Engine.Sha256OfFile(f);
        return r;
    }

    // A fresh start: no engine, no marker, the given settings files (null = absent).
    public static void Fresh(string options, string id)
    {
        // The engine is killed before the delete so that no running process holds or rewrites
        // files in the folder. The delete also removes any marker or backups left by an earlier
        // run.
        Owned.KillAndConfirm();
        if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        Directory.CreateDirectory(ConfigDir);
        if (options != null) File.WriteAllText(Config("RustDesk2.toml"), options);
        if (id != null) File.WriteAllText(Config("RustDesk.toml"), id);
    }

    /// <summary>
    /// Polls every 100 ms until ok is true or the time is up, then checks once more. A condition
    /// that turns true during the last sleep still counts: with seconds = 10 that is about 100
    /// polls plus the final check.
    /// </summary>
    public static bool WaitFor(Func<bool> ok, double seconds)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds) { if (ok()) return true; Thread.Sleep(100); }
        return ok();
    }

    // the engine stand-in as the agent's engine: --connect / --disconnect
    public static string EngineCall(string args)
    {
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // child. The trimmed text is what the tests match with StartsWith.
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "engine", Engine.FileName) + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o.Trim(); }
    }
}

sealed class BrokerStandIn : IDisposable
{
    readonly Process proc;
    readonly List<string> lines = new List<string>();

    public BrokerStandIn(string args = "")
    {
        // Sets the program's version before the broker process starts. The start test passes a
        // different --ver to get a version refusal.
        Broker.Ver = "customer-v24";
        var psi = new ProcessStartInfo("python3", "-u \"" + Path.Combine(Env.Root, "stubs", "broker", "broker.py") + "\" " + args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        proc = Process.Start(psi);
        // Both streams go into one list under a lock, because these handlers run on pool threads
        // while the test reads Lines. Null Data marks the end of a stream and is skipped.
        proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
        // Blocks for up to 10 seconds until the ready line is printed. Otherwise it throws with
        // everything printed so far.
        if (!Env.WaitFor(() => Lines.Any(l => l.StartsWith("broker stand-in on")), 10))
            throw new InvalidOperationException("broker stand-in did not start: " + string.Join("\n", Lines));
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while more lines keep arriving.
    /// </summary>
    public string[] Lines { get { lock (lines) return lines.ToArray(); } }

    // the calls made to one path, as printed by the stand-in
    public string[] Calls(string path) { return Lines.Where(l => l.StartsWith(path + " ")).ToArray(); }

    /// <summary>
    /// Sends agent calls through the program's own Broker client. Every caller passes kv as
    /// alternating name and value pairs.
    /// </summary>
    public Dictionary<string, object> Agent(string op, params object[] kv) { return Broker.Post("/v1/agent/" + op, Broker.Body(kv)); }

    public void Dispose()
    {
        // Can run twice, because some tests dispose the broker in the middle of a test and the
        // using block disposes it again. Killing an exited process throws, and that exception is
        // swallowed here.
        try { proc.Kill(); proc.WaitForExit(5000); } catch (Exception) { }
    }
}

sealed class Window : IDisposable
{
    public CustomerForm Form;
    readonly Thread ui;
    readonly ManualResetEventSlim created = new ManualResetEventSlim();

    /// <summary>
    /// Runs the form on its own background STA thread with Application.Run. The test thread reaches
    /// it only through Invoke or BeginInvoke.
    /// </summary>
    public Window()
    {
        ui = new Thread(() =>
        {
            Form = new CustomerForm();
            // Set before Application.Run, so the constructor returns with Form assigned. The
            // handle may not exist yet, which is why On and Do first wait for IsHandleCreated.
            created.Set();
            Application.Run(Form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        created.Wait();
    }

    /// <summary>
    /// Application.Run returns when the form closes, which ends the thread. Thread liveness
    /// therefore stands for the window being open.
    /// </summary>
    public bool Closed { get { return !ui.IsAlive; } }
    public bool WaitClosed(double seconds) { return ui.Join(TimeSpan.FromSeconds(seconds)); }

    public T On<T>(Func<T> f)
    {
        Env.WaitFor(() => Form.IsHandleCreated || Closed, 10);
        return (T)Form.Invoke(f);
    }
    // Runs a on the window's thread and returns once it is done or has opened a message box.
    public void Do(Action a)
    {
        Env.WaitFor(() => Form.IsHandleCreated || Closed, 10);
        IAsyncResult r = Form.BeginInvoke(a);
        // Uses BeginInvoke because a handler that opens a modal box would not return until the box
        // closes. Returning once the box is seen lets the test read and dismiss it with Message.
        Env.WaitFor(() => r.IsCompleted || Box() != null, 30);
    }

    static Form Box()
    {
        // Finds the box by its runtime type name. OpenForms can change while the test thread
        // enumerates it, and that exception is treated as "no box yet".
        try { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"); }
        catch (InvalidOperationException) { return null; }
    }

    public object Field(string name)
    {
        // Reads a private field by reflection on the window thread. A misspelled name gives a null
        // FieldInfo, and the call throws.
        return On(() => typeof(CustomerForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form));
    }
    public T Control<T>(string name) where T : Control { return (T)Field(name); }
    public string State { get { return (string)Field("uiState"); } }
    public string Text(string label) { return On(() => Control<Label>(label).Text); }
    public void Click(string button) { Do(() => Control<Button>(button).PerformClick()); }
    public void ClickSeat(int no) { Do(() => ((Button[])Field("agentButtons"))[no - 1].PerformClick()); }
    /// <summary>
    /// Closed is checked first, so State is never read through Invoke on a window that has already
    /// closed.
    /// </summary>
    public bool WaitState(string state, double seconds) { return Env.WaitFor(() => !Closed && State == state, seconds); }

    // Waits for a message box, reads its text and closes it with OK.
    public string Message(double seconds)
    {
        string text = null;
        Env.WaitFor(() =>
        {
            Form box;
            try
            {
                // The box runs its own modal loop on the window's thread; any form there takes Invoke.
                box = Box();
                if (box == null) return false;
                // Setting DialogResult to OK before Close ends the box's modal loop, so the code
                // that opened the box carries on.
                box.Invoke((MethodInvoker)delegate
                {
                    text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                    box.DialogResult = DialogResult.OK;
                    box.Close();
                });
                return true;
            }
            catch (InvalidOperationException) { return false; }
        }, seconds);
        return text;
    }

    public void Dispose()
    {
        if (!Closed)
        {
            try { Do(() => { Form.Close(); }); } catch (Exception) { }
            // Closing can raise one or more boxes. The loop dismisses them in half-second steps
            // until the thread ends or no box appears, and then allows 20 more seconds.
            while (!WaitClosed(0.5) && Message(0.5) != null) { }
            WaitClosed(20);
        }
        // Kills any engine the session left running, even when the window had already closed.
        Owned.KillAndConfirm();
    }
}
