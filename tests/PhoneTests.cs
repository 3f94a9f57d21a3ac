/*
 * Runs whole install and owner flows against a phone whose state Phone.Connect sets from key=value
 * lines, then reads that state back to check packages, the device owner, the home role and
 * leftover files. Each test connects before opening the form, because --auto-demo and --auto-owner
 * start work as soon as the form opens. Ui.Finish waits for the run to end and yields the final
 * status text. Entries look like pkg.package=version, owner=component, role.role=package and
 * file.path.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class PhoneTests
{
    /// <summary>
    /// The demo package name; every pkg, owner and role entry checked below is keyed by it.
    /// </summary>
    const string Demo = "com.kirpich.launcher.demo";

    [Fact]
    public void DemoOnF25EndsInstalledOwnerAndHome()
    {
        // No model argument is given, so the form's default F25 path is used on an sdk 33 phone.
        Phone.Connect("state=device", "sdk=33");
        using (MainForm f = Ui.Open("--auto-demo"))
        {
            Assert.StartsWith("✓  Готово! Демо установлено.", Ui.Finish(f));
            string phone = Phone.State();
            // 37 is the version the form installs; later tests use 37 as "already installed" and
            // 40 as newer.
            Assert.Contains("pkg." + Demo + "=37", phone);
            Assert.Contains("owner=" + Demo + "/com.kirpich.launcher.core.AdminReceiver", phone);
            Assert.Contains("role.android.app.role.HOME=" + Demo, phone);
            Assert.Contains("Готово!", Phone.Log().Last());
        }
        // A second run on the phone that is already set up must still report success and say that
        // owner rights were granted.
        using (MainForm f = Ui.Open("--auto-demo"))
        {
            Assert.StartsWith("✓  Готово! Демо установлено.", Ui.Finish(f));
            Assert.Contains("Права владельца устройства выданы", Ui.Get<TextBox>(f, "log").Text);
        }
    }

    [Fact]
    public void UnauthorizedPhoneIsWaitedForUntilAllowed()
    {
        Phone.Connect("state=unauthorized", "sdk=33");
        using (MainForm f = Ui.Open("--auto-demo"))
        {
            // Waits for the log to ask for USB debugging permission, which it does while the state
            // is unauthorized.
            Ui.Until(() => Ui.Get<TextBox>(f, "log").Text.Contains("«Разрешить отладку по USB?»"), 30);
            // Pressing Return mid-wait leaves the permission prompt in the log, which the next
            // line checks.
            Ui.Key(Ui.Get<TextBox>(f, "code"), Keys.Return);
            Assert.Contains("«Разрешить отладку по USB?»", Ui.Get<TextBox>(f, "log").Text);
            // Rewriting phone.txt in Phone.Dir switches the phone to device mid-run, and the run
            // then completes.
            File.WriteAllText(Path.Combine(Phone.Dir, "phone.txt"), "state=device\nsdk=33\n");
            Assert.StartsWith("✓  Готово! Демо установлено.", Ui.Finish(f));
        }
    }

    [Fact]
    public void NewerVersionOnThePhoneIsNotDowngraded()
    {
        // The phone already holds version 40, newer than the 37 the form carries.
        Phone.Connect("state=device", "sdk=33", "pkg." + Demo + "=40");
        using (MainForm f = Ui.Open("--auto-demo"))
        {
            Assert.Contains("На телефоне уже стоит более новая версия", Ui.Finish(f));
            Assert.Contains("pkg." + Demo + "=40", Phone.State());
            // No owner entry either: the run stops before owner rights are granted.
            Assert.DoesNotContain("owner=", Phone.State());
        }
    }

    [Fact]
    public void F25ChosenForAnAndroid11PhoneInstallsNothing()
    {
        // sdk 30 with the default F25 choice; the form refuses and points to the F22 model.
        Phone.Connect("state=device", "sdk=30");
        using (MainForm f = Ui.Open("--auto-demo"))
        {
            Assert.Contains("На телефоне Android 11. Выберите вверху «QIN F22»", Ui.Finish(f));
            Assert.DoesNotContain("pkg.", Phone.State());
        }
    }

    [Fact]
    public void LockedF22InstallsFromThePhoneAndCleansUp()
    {
        // locked=1 makes the install from the computer fail, so the form pushes the APK to the
        // phone's Download folder instead.
        Phone.Connect("state=device", "sdk=30", "locked=1");
        using (MainForm f = Ui.Open("f22", "--auto-demo"))
        {
            // Waits up to 60 for the pushed file to appear, then installs it with pm on the phone,
            // as the user would.
            Ui.Until(() => Phone.State().Contains("file./sdcard/Download/QinLauncher.apk"), 60);
            Phone.Adb("shell pm install /sdcard/Download/QinLauncher.apk");
            Assert.StartsWith("✓  Готово! Демо установлено.", Ui.Finish(f));
            string phone = Phone.State();
            Assert.Contains("pkg." + Demo + "=37", phone);
            // After success no file entry is left, so the pushed APK was deleted.
            Assert.DoesNotContain("file.", phone);
        }
    }

    [Fact]
    public void OwnerButtonMakesTheInstalledLauncherOwner()
    {
        // The launcher is already at 37, so only owner rights and permissions remain to grant.
        Phone.Connect("state=device", "sdk=33", "pkg." + Demo + "=37");
        using (MainForm f = Ui.Open("--auto-owner"))
        {
            Assert.StartsWith("✓  Готово: права владельца и разрешения выданы.", Ui.Finish(f));
            Assert.Contains("owner=" + Demo + "/", Phone.State());
        }
    }

    [Fact]
    public void OwnerButtonRefusesWithAccountsAnotherOwnerOrNoLauncher()
    {
        // Android will not set a device owner while accounts exist, so the form refuses.
        Phone.Connect("state=device", "sdk=33", "accounts=2", "pkg." + Demo + "=37");
        using (MainForm f = Ui.Open("--auto-owner"))
        {
            Assert.Contains("права владельца — нет: на телефоне есть аккаунты", Ui.Finish(f));
            Assert.DoesNotContain("owner=", Phone.State());
        }
        // Each case connects afresh: first another owner is already set, then no launcher is
        // installed.
        Phone.Connect("state=device", "sdk=33", "pkg." + Demo + "=37", "owner=org.example.mdm/.Admin");
        using (MainForm f = Ui.Open("--auto-owner"))
            Assert.Contains("уже есть другое управляющее приложение", Ui.Finish(f));
        Phone.Connect("state=device", "sdk=33");
        using (MainForm f = Ui.Open("--auto-owner"))
            Assert.Contains("Лаунчер ещё не установлен", Ui.Finish(f));
    }
}
