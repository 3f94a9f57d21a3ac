/*
 * Drives the full-version activation against a separate license-server.exe process listening on
 * Ui.ApiPort, and checks both the status line the user sees and what the server printed. Each test
 * creates the Server before the form so the server is listening first, and the nested usings
 * dispose the form before the server. FailNamesEachReason calls the private Fail method by
 * reflection, so it can check the status text for each reason without any server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class FullTests
{
    // The licence-server stand-in on Ui.ApiPort, with what it printed.
    sealed class Server : IDisposable
    {
        /// <summary>
        /// The server process is killed in Dispose, so every test that creates a Server must
        /// dispose it or the process outlives the test.
        /// </summary>
        readonly Process p;
        /// <summary>
        /// The output event fires off the test thread, so every read and append of Out takes a lock
        /// on it.
        /// </summary>
        public readonly StringBuilder Out = new StringBuilder();

        public Server()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license-server.exe");
            p = Process.Start(new ProcessStartInfo(exe, Ui.ApiPort.ToString()) { UseShellExecute = false, RedirectStandardOutput = true });
            // Null Data marks the end of the stream and is skipped rather than logged as an empty
            // line.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Out) Out.AppendLine(e.Data); };
            // The handler is attached first, because lines are raised as events only after this
            // call.
            p.BeginOutputReadLine();
            // Blocks until the server prints "listening", so a test's request cannot reach the
            // port before it opens.
            Ui.Until(() => Printed.Contains("listening"), 30);
        }

        /// <summary>
        /// Takes a snapshot under the same lock as the appender, so a half-written line is never
        /// read.
        /// </summary>
        public string Printed { get { lock (Out) return Out.ToString(); } }

        /// <summary>
        /// WaitForExit makes sure the process has ended before Dispose returns and the next test
        /// starts a new server.
        /// </summary>
        public void Dispose() { p.Kill(); p.WaitForExit(); }
    }

    [Fact]
    public void ShortCodeIsNotSent()
    {
        using (Server server = new Server())
        using (MainForm f = Ui.Open("full"))
        {
            // Eight digits, short of the sixteen required, so the form rejects the code without
            // any request.
            Ui.Get<TextBox>(f, "code").Text = "1234-5678";
            Ui.Click(Ui.Get<FlatButton>(f, "bInstall"));
            Assert.Equal("✕  Введите код активации: 16 цифр с карточки.", Ui.Get<Label>(f, "status").Text);
            // Gives any request half a second to arrive; the assertion relies on the server
            // printing POST for a request.
            Ui.Pump(500);
            Assert.DoesNotContain("POST", server.Printed);
        }
    }

    [Fact]
    public void SixteenDigitsAreRefusedByTheServer()
    {
        using (Server server = new Server())
        using (MainForm f = Ui.Open("r77", "full"))
        {
            TextBox code = Ui.Get<TextBox>(f, "code");
            // The digits are grouped with spaces, yet the body sent carries only the sixteen
            // digits, as the next assertion shows.
            code.Text = "1234 5678 9012 3456";
            // Return in the code box starts the install, the same as the button does.
            Ui.Key(code, Keys.Return);
            Assert.Equal("✕  Такого кода нет. Проверьте цифры.", Ui.Finish(f));
            // The device value comes from the "r77" argument passed to the form.
            Assert.Contains("{\"code\":\"1234567890123456\",\"device\":\"r77\"}", server.Printed);
            Assert.Contains("Такого кода нет. Проверьте цифры.", Ui.Get<TextBox>(f, "log").Text);
        }
    }

    [Fact]
    public void NoServerMeansNoConnection()
    {
        // No Server is running here, so nothing listens on the port and the connection fails.
        using (MainForm f = Ui.Open("full"))
        {
            TextBox code = Ui.Get<TextBox>(f, "code");
            code.Text = "1234567890123456";
            Ui.Key(code, Keys.Return);
            Assert.Equal("✕  Нет связи с сервером. Проверьте интернет на компьютере.", Ui.Finish(f));
            // The log keeps a colon followed by details, while the status shows only the general
            // message.
            Assert.Contains("Нет связи с сервером: ", Ui.Get<TextBox>(f, "log").Text);
        }
    }

    [Fact]
    public void FailNamesEachReason()
    {
        using (MainForm f = Ui.Open())
        {
            // Fail is a private instance method; reflection lets the test hand it raw response
            // bodies directly.
            MethodInfo fail = typeof(MainForm).GetMethod("Fail", BindingFlags.NonPublic | BindingFlags.Instance);
            Label status = Ui.Get<Label>(f, "status");
            // Each row pairs a response body with a fragment expected in the status. The "rate"
            // row has a space after the colon. An unknown reason and a non-JSON body both end up
            // in parentheses.
            string[,] cases = {
                { "{\"reason\":\"blocked\"}", "Код заблокирован." },
                { "{\"reason\": \"rate\"}", "Слишком много неверных попыток." },
                { "{\"reason\":\"none\"}", "установщик ещё не выложен" },
                { "{\"reason\":\"limit\"}", "уже скачивали много раз" },
                { "{\"reason\":\"term_end\"}", "Срок действия кода закончился." },
                { "{\"reason\":\"odd\"}", "Код не принят (odd)." },
                { "Bad gateway", "Код не принят (Bad gateway)." },
            };
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                fail.Invoke(f, new object[] { cases[i, 0] });
                Assert.StartsWith("✕", status.Text);
                Assert.Contains(cases[i, 1], status.Text);
            }
        }
    }
}
