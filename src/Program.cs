/*
 * Sets process-wide display and network options before any window exists, then runs MainForm with
 * the command-line arguments until it closes.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;

static class Program
{
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [DllImport("uxtheme.dll", EntryPoint = "#135")] private static extern int SetPreferredAppMode(int mode);

    public static int WinBuild()
    {
        try
        {
            // A missing value, a non-numeric string or any registry exception yields 0, so Main
            // then skips SetPreferredAppMode.
            object v = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "0");
            int b;
            return int.TryParse(Convert.ToString(v), out b) ? b : 0;
        }
        catch (Exception) { return 0; }
    }

    [STAThread]
    static void Main(string[] args)
    {
        try { SetProcessDPIAware(); } catch (Exception) { }
        try { if (WinBuild() >= 18362) SetPreferredAppMode(2); } catch (Exception) { }
        // Applies to later ServicePointManager-based web requests: TLS 1.2 is forced and the
        // Expect: 100-continue handshake is turned off.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        System.Net.ServicePointManager.Expect100Continue = false;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(args));
    }
}
