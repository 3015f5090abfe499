/*
 * Runs every test method of Tests in order against one store stand-in started on free loopback
 * ports, and prints "N passed, N failed". Windows are driven through their own controls; modal
 * dialogs are answered by handlers queued before the click that opens them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

static class Harness
{
    public static readonly string Exe = typeof(WelvoNex.Cashier.Program).Assembly.Location;
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "cashier-tests-" + Guid.NewGuid().ToString("N"));
    public static Store Shop;
    static readonly Queue<Func<Form, bool>> answers = new Queue<Func<Form, bool>>();
    static readonly HashSet<Form> seen = new HashSet<Form>();
    static Form current;
    static bool answering;

    public sealed class Store
    {
        public Process Process; public int Http, Https; public string Pin, Profile;
        readonly List<string> lines = new List<string>();
        public Store()
        {
            Http = FreePort(); Https = FreePort();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "store.py"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            Process = Start("python3", "-u \"" + Path.Combine(root, "stubs", "store.py") + "\" --data \"" + Path.Combine(Temp, "store") + "\" --http " + Http + " --https " + Https, true);
            Process.OutputDataReceived += (_1, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            Process.BeginOutputReadLine();
            Pin = Line("pin ").Substring(4); Profile = Line("本机收银配置 ").Substring(7);
        }
        public void Say(string command) { Process.StandardInput.WriteLine(command); Process.StandardInput.Flush(); }
        /// <summary>The next line not read before that contains the text.</summary>
        public string Line(string text)
        {
            string found = null;
            Until(() => { lock (lines) { int i = lines.FindIndex(l => l.Contains(text)); if (i >= 0) { found = lines[i]; lines.RemoveRange(0, i + 1); } } return found != null; }, "store line " + text);
            return found;
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port;
    }

    public static Process Start(string file, string arguments, bool input = false)
    {
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input };
        info.EnvironmentVariables["MONO_ENV_OPTIONS"] = "";
        return Process.Start(info);
    }

    /// <summary>Runs the cashier program as a user does; returns the exit code and both outputs.</summary>
    public static Tuple<int, string> Run(string exe, params string[] args)
    {
        using (Process process = Start("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))))
        {
            var error = process.StandardError.ReadToEndAsync(); string output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(60000)) { process.Kill(); throw new Exception("timed out: " + string.Join(" ", args)); }
            return Tuple.Create(process.ExitCode, output + error.Result);
        }
    }

    public static string Write(string name, string text) { string path = Path.Combine(Temp, name); File.WriteAllText(path, text); return path; }

    /// <summary>Pumps the message loop until the condition holds, answering queued dialogs meanwhile.</summary>
    public static void Until(Func<bool> condition, string what, int ms = 20000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > ms) throw new Exception("timed out waiting for " + what);
            Application.DoEvents(); Thread.Sleep(15);
        }
    }

    /// <summary>
    /// Queues a handler for the next dialog that opens; it is called on each tick until it returns
    /// true. The timer runs inside the dialog's own modal loop.
    /// </summary>
    public static void Answer(Func<Form, bool> handler) { answers.Enqueue(handler); }
    public static void Answer(params string[] values) { Answer(Fill(values)); }
    static void Tick(object sender, EventArgs e)
    {
        if (answering) return;
        answering = true;
        try { Answer(); } finally { answering = false; }
    }
    static void Answer()
    {
        if (current == null || current.IsDisposed || !current.Visible)
        {
            current = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal && !seen.Contains(f));
            if (current == null || answers.Count == 0) { current = null; return; }
            seen.Add(current);
        }
        if (answers.Count > 0 && answers.Peek()(current)) { answers.Dequeue(); current = null; }
    }

    /// <summary>Fills the dialog's text boxes in order and presses its OK button.</summary>
    public static Func<Form, bool> Fill(params string[] values)
    {
        return form =>
        {
            var boxes = All<TextBox>(form).ToList();
            for (int i = 0; i < values.Length; i++) boxes[i].Text = values[i];
            All<Button>(form).First(b => b.DialogResult == DialogResult.OK).PerformClick();
            return true;
        };
    }

    /// <summary>Reads a message box: its caption and the first string field holding the text.</summary>
    public static Func<Form, bool> Read(Action<string, string> check, DialogResult result = DialogResult.OK)
    {
        return form =>
        {
            string text = form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string))
                .Select(f => (string)f.GetValue(form)).FirstOrDefault(s => !string.IsNullOrEmpty(s) && s != form.Text) ?? "";
            check(form.Text, text); form.DialogResult = result; return true;
        };
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T) yield return (T)c;
            foreach (T inner in All<T>(c)) yield return inner;
        }
    }
    /// <summary>
    /// Presses the button with that text, first opening the tab page it lies on (a named page of
    /// the form when the text stands on several) and letting the desk finish what that starts.
    /// </summary>
    public static Button Click(Control root, string text, string page = null)
    {
        Button button = All<Button>(page == null ? root : Get<TabPage>(root, page)).First(b => b.Text == text);
        TabPage tab = null;
        for (Control c = button.Parent; c != null; c = c.Parent) if (c is TabPage) { tab = (TabPage)c; break; }
        if (tab != null && tab.Parent is TabControl && ((TabControl)tab.Parent).SelectedTab != tab) ((TabControl)tab.Parent).SelectedTab = tab;
        var busy = root.GetType().GetField("busy", BindingFlags.Instance | BindingFlags.NonPublic);
        if (busy != null && busy.FieldType == typeof(bool)) Until(() => !(bool)busy.GetValue(root), "idle before " + text);
        Until(() => button.CanSelect, "button " + text + " ready", 5000);
        button.PerformClick(); return button;
    }
    public static T Get<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
    }
    public static void Equal(object expected, object actual, string what)
    {
        if (!Equals(expected, actual)) throw new Exception(what + ": expected <" + expected + "> but was <" + actual + ">");
    }
    public static void True(bool condition, string what) { if (!condition) throw new Exception(what); }
    public static T Throws<T>(Action action) where T : Exception
    {
        try { action(); } catch (T e) { return e; }
        throw new Exception("expected " + typeof(T).Name);
    }

    [STAThread]
    static int Main(string[] only)
    {
        Directory.CreateDirectory(Temp);
        // Keeps station.bin and Mono's key store out of the user's folders.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
        Environment.SetEnvironmentVariable("HOME", Temp);
        Application.EnableVisualStyles();
        var timer = new System.Windows.Forms.Timer { Interval = 40 }; timer.Tick += Tick; timer.Start();
        int passed = 0, failed = 0;
        try
        {
            Shop = new Store();
            foreach (MethodInfo test in typeof(Tests).GetMethods(BindingFlags.Static | BindingFlags.Public).OrderBy(m => m.MetadataToken).Where(m => only.Length == 0 || only.Contains(m.Name)))
            {
                try { test.Invoke(null, null); passed++; Console.WriteLine("ok   " + test.Name); }
                catch (Exception e) { failed++; Console.WriteLine("FAIL " + test.Name + ": " + (e.InnerException ?? e)); }
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                answers.Clear(); current = null;
            }
        }
        catch (Exception e) { failed++; Console.WriteLine("FAIL setup: " + e); }
        finally { if (Shop != null && !Shop.Process.HasExited) Shop.Process.Kill(); }
        Console.WriteLine(passed + " passed, " + failed + " failed");
        return failed == 0 ? 0 : 1;
    }
}
