// Stand-in of adb and of the phone behind it, so that Setup runs without a phone (see README).
// The phone is the file phone.txt beside this program; no such file means no phone is connected.
// A tester writes state=device (or unauthorized), sdk=N, accounts=N and locked=1 (the firmware
// refuses installs from a computer); this program writes the rest there: pkg.ID=versionCode,
// owner=ID/CLS, role.ROLE=ID and file.PATH=ID:versionCode for pushed files. Shell commands that
// change none of that are kept in history.txt beside it and answer with no output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

static class Program
{
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    static Dictionary<string, string> phone;

    static int Main(string[] args)
    {
        string path = Path.Combine(Dir, "phone.txt");
        if (args[0] == "start-server") return 0;
        phone = File.Exists(path) ? Read(path) : null;
        if (args[0] == "devices")
        {
            Console.WriteLine("List of devices attached");
            if (phone != null) Console.WriteLine("QIN0001\t" + Get("state"));
            return 0;
        }
        if (phone == null) return Error("error: no devices/emulators found");
        if (Get("state") != "device") return Error("error: device unauthorized.");
        if (args[0] == "install")
        {
            if (Get("locked") == "1") return Error("Failure [INSTALL_FAILED_USER_RESTRICTED: Install canceled by user]");
            Console.WriteLine("Performing Streamed Install");
            return Install(Apk(args[args.Length - 1]));
        }
        if (args[0] == "push")
        {
            phone["file." + args[2]] = Apk(args[1]);
            Save();
            Console.WriteLine(args[1] + ": 1 file pushed, 0 skipped.");
            return 0;
        }
        if (args[0] == "shell") return Shell(args.Skip(1).ToArray());
        return Error("adb: unknown command " + args[0]);
    }

    static int Shell(string[] w)
    {
        string line = string.Join(" ", w);
        if (line == "getprop ro.build.version.sdk") Console.WriteLine(Get("sdk"));
        else if (line == "pm path android")
            Console.WriteLine(Get("locked") == "1" ? "Failure [pm is closed to adb by the firmware]" : "package:/system/framework/framework-res.apk");
        else if (w[0] == "pm" && w[1] == "path") { if (Get("pkg." + w[2]) != null) Console.WriteLine("package:/data/app/" + w[2] + "/base.apk"); }
        else if (w[0] == "pm" && w[1] == "install")
        {
            // What the person does on the phone: Files → Download → the APK → Install.
            if (Get("file." + w[2]) == null) return Error("Failure [INSTALL_FAILED_INVALID_URI]");
            return Install(Get("file." + w[2]));
        }
        else if (w[0] == "rm")
        {
            foreach (string f in w.Skip(1)) phone.Remove("file." + f);
            Save();
        }
        else if (w[0] == "dumpsys" && w[1] == "package") { if (Get("pkg." + w[2]) != null) Console.WriteLine("    versionCode=" + Get("pkg." + w[2]) + " minSdk=30 targetSdk=34"); }
        else if (w[0] == "dpm" && w[1] == "set-device-owner")
        {
            if (Get("pkg." + w[2].Split('/')[0]) == null) return Error("java.lang.IllegalArgumentException: Unknown admin: ComponentInfo{" + w[2] + "}");
            if (Get("owner") != null) return Error("java.lang.IllegalStateException: Trying to set the device owner (" + w[2] + "), but device owner (" + Get("owner") + ") is already set.");
            if (int.Parse(Get("accounts") ?? "0") > 0) return Error("java.lang.IllegalStateException: Not allowed to set the device owner because there are already some accounts on the device");
            phone["owner"] = w[2];
            Save();
            Console.WriteLine("Success: Device owner set to package ComponentInfo{" + w[2] + "}");
        }
        else if (line == "dumpsys device_policy")
        {
            Console.WriteLine("Device policy manager state:");
            if (Get("owner") != null) Console.WriteLine("  Device Owner:\n    admin=ComponentInfo{" + Get("owner") + "}");
        }
        else if (w[0] == "cmd" && w[1] == "role" && w[2] == "add-role-holder")
        {
            if (Get("pkg." + w[4]) != null) phone["role." + w[3]] = w[4];
            Save();
        }
        else if (w[0] == "cmd" && w[1] == "role" && w[2] == "get-role-holders") Console.WriteLine(Get("role." + w[3]) ?? "");
        else File.AppendAllText(Path.Combine(Dir, "history.txt"), line + "\n");
        return 0;
    }

    // The APK stand-ins are text with the lines package=ID and versionCode=N.
    static string Apk(string file)
    {
        Dictionary<string, string> a = Read(file);
        return a["package"] + ":" + a["versionCode"];
    }

    static int Install(string apk)
    {
        string[] a = apk.Split(':');
        string have = Get("pkg." + a[0]);
        if (have != null && int.Parse(have) > int.Parse(a[1])) return Error("Failure [INSTALL_FAILED_VERSION_DOWNGRADE]");
        phone["pkg." + a[0]] = a[1];
        Save();
        Console.WriteLine("Success");
        return 0;
    }

    static Dictionary<string, string> Read(string file)
    {
        Dictionary<string, string> d = new Dictionary<string, string>();
        foreach (string l in File.ReadAllLines(file))
            if (l.IndexOf('=') > 0) d[l.Substring(0, l.IndexOf('='))] = l.Substring(l.IndexOf('=') + 1).Trim();
        return d;
    }

    static string Get(string key)
    {
        string v;
        return phone.TryGetValue(key, out v) ? v : null;
    }

    static void Save()
    {
        File.WriteAllLines(Path.Combine(Dir, "phone.txt"), phone.Select(p => p.Key + "=" + p.Value));
    }

    static int Error(string text)
    {
        Console.Error.WriteLine(text);
        return 1;
    }
}
