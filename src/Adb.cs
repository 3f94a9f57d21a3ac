/*
 * Unpacks adb.exe and its two DLLs from an embedded payload.zip resource into a fixed folder under
 * the user's temp directory, then runs that adb.exe as a hidden child process. The constructor has
 * to finish first, because Run starts the executable from Dir. Run merges stdout and stderr into
 * one trimmed string. The Shell overloads put "shell " in front of the command and pass it to Run.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.IO.Compression;
using System.Text;

class Adb
{
    public readonly string Dir;
    public Adb()
    {
        Dir = Path.Combine(Path.GetTempPath(), "QinLauncherSetup");
        Directory.CreateDirectory(Dir);
        foreach (string n in new[] { "adb.exe", "AdbWinApi.dll", "AdbWinUsbApi.dll" })
        {
            // An IOException, for example when an existing copy is locked, is ignored and the file
            // already on disk stays in use; InvalidOperationException from Extract is not caught.
            try { Extract(n, Path.Combine(Dir, n)); }
            catch (IOException) { }
        }
    }

    public static void Extract(string name, string path)
    {
        // The resource is reopened on each call, so the archive is read once per extracted file;
        // File.Create overwrites any file already at path.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        {
            if (s == null) throw new InvalidOperationException("Нет встроенного архива");
            using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read))
            {
                ZipArchiveEntry e = z.GetEntry(name);
                if (e == null) throw new InvalidOperationException("Нет файла " + name);
                using (Stream o = e.Open())
                using (FileStream f = File.Create(path))
                    o.CopyTo(f);
            }
        }
    }

    public string Run(string args, int timeoutMs)
    {
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Dir, "adb.exe"), args);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        StringBuilder sb = new StringBuilder();
        using (Process p = Process.Start(psi))
        {
            // Both streams append to one builder from separate callbacks, hence the lock; lines
            // land interleaved in the order they arrive.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // On timeout the process is killed and a marker line is appended; otherwise the
            // parameterless WaitForExit also waits for the async readers to flush the last output.
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(); } catch (Exception) { }
                lock (sb) sb.AppendLine("(время ожидания вышло)");
            }
            else p.WaitForExit();
        }
        lock (sb) return sb.ToString().Trim();
    }

    public string Run(string args) { return Run(args, 60000); }
    public string Shell(string cmd) { return Run("shell " + cmd, 60000); }
    public string Shell(string cmd, int timeoutMs) { return Run("shell " + cmd, timeoutMs); }
}
