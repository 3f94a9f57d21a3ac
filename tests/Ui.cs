using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Opens MainForm as Program does (new MainForm(args), shown) and pumps its messages on the test's thread.
static class Ui
{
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

    public static T Get<T>(object o, string field)
    {
        return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public static void Click(Control c)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        Pump(50);
    }
}
