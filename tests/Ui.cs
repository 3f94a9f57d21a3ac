using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Opens MainForm as Program does (new MainForm(args), shown) and pumps its messages on the test's thread.
static class Ui
{
    public static readonly int ApiPort;

    // MainForm reads SETUP_API once: every test that opens a window comes here first.
    static Ui()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        ApiPort = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Environment.SetEnvironmentVariable("SETUP_API", "http://127.0.0.1:" + ApiPort + "/license-api/");
    }

    public static MainForm Open(params string[] args)
    {
        MainForm f = new MainForm(args);
        f.Show();
        Pump(300);
        return f;
    }

    public static void Pump(int ms)
    {
        Stopwatch w = Stopwatch.StartNew();
        while (w.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    public static void Until(Func<bool> done, int seconds)
    {
        Stopwatch w = Stopwatch.StartNew();
        while (!done())
        {
            if (w.Elapsed.TotalSeconds > seconds) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    // Waits for the closing line of a job (✓ or ✕ in the status) and returns it.
    public static string Finish(MainForm f)
    {
        Label status = Get<Label>(f, "status");
        Until(() => status.Text.StartsWith("✓") || status.Text.StartsWith("✕"), 120);
        Until(() => !Get<bool>(f, "busy"), 10);
        return status.Text;
    }

    public static T Get<T>(object o, string field)
    {
        return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public static void Click(Control c)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        Pump(50);
    }

    public static void Key(Control c, Keys k)
    {
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new KeyEventArgs(k) });
        Pump(50);
    }
}

// The stand-in phone of stubs/adb: phone.txt beside the adb.exe that Setup extracts.
static class Phone
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "QinLauncherSetup");

    public static void Connect(params string[] keys)
    {
        Directory.CreateDirectory(Dir);
        foreach (string n in new[] { "phone.txt", "history.txt", "setup.log" }) File.Delete(Path.Combine(Dir, n));
        File.WriteAllLines(Path.Combine(Dir, "phone.txt"), keys);
    }

    public static string State() { return File.ReadAllText(Path.Combine(Dir, "phone.txt")); }

    public static string[] Log() { return File.ReadAllLines(Path.Combine(Dir, "setup.log")); }

    // What the person does on the phone itself, through the stand-in's own command line.
    public static void Adb(string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Dir, "adb.exe"), args) { UseShellExecute = false };
        using (Process p = Process.Start(psi)) p.WaitForExit();
    }
}
