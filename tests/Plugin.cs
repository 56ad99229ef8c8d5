using AcadHost;
using FluentFTP;
using GARSATO.CoDesign.lib;
using System.Text;
using Autodesk.AutoCAD.Windows;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GARSATO.CoDesign.Tests
{
    /// <summary>
    /// Loads the plug-in once into the AutoCAD stand-in's host, signed in through the login
    /// stand-in, and drives the host, its palettes and the dialogs the commands open.
    /// </summary>
    public static class Plugin
    {
        public static readonly string Dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        /// <summary>What the plug-in opened with the shell (a fake xdg-open logs its argument here).</summary>
        public static readonly string ShellLog = Path.Combine(Dir, "shell.log");
        static bool started;

        public static void Start()
        {
            if (started) return;
            started = true;
            foreach (string db in Directory.GetFiles(Dir, "*.db")) File.Delete(db);
            string bin = Path.Combine(Dir, "fakebin");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + ShellLog + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            Login();
            Host.Start(Path.Combine(Dir, "GARSATO.CoDesign.dll"));
        }

        /// <summary>Runs the login stand-in for one answer ("true", or "false" when refusing).</summary>
        public static void Login(bool refuse = false)
        {
            var args = refuse ? new[] { Dir, "--once", "--refuse" } : new[] { Dir, "--once" };
            new Thread(() => LoginStub.Program.Main(args)) { IsBackground = true }.Start();
        }

        public static PaletteSet Palette(string name) => Host.PaletteSets.Last(p => p.Name == name);

        /// <summary>The control of the palette's tab with that name.</summary>
        public static T Control<T>(string palette, string tab) where T : Control
        {
            PaletteSet set = Palette(palette);
            return Host.Invoke(() => Host.PaletteForm(set).Controls.OfType<TabControl>().First()
                .TabPages.Cast<TabPage>().First(p => p.Text == tab).Controls.OfType<T>().First());
        }

        /// <summary>Runs a command line off the test thread, so that its dialogs can be driven.</summary>
        public static Task<string> Run(string line, params string[] answers)
        {
            Host.Answer(answers);
            return Task.Run(() => Host.Execute(line));
        }

        /// <summary>Runs code on the UI thread off the test thread (for calls that open dialogs).</summary>
        public static Task Later(Action action) => Task.Run(() => Host.Invoke(action));

        /// <summary>Waits for a shown form of that type (or title) and gives it back.</summary>
        public static T WaitForm<T>(string title = null, int seconds = 30) where T : Form
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                T form = Host.Invoke(() => Application.OpenForms.OfType<T>()
                    .LastOrDefault(f => f.Visible && (title == null || f.Text == title)));
                if (form != null) return form;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no form " + typeof(T).Name + " " + title);
        }

        /// <summary>Answers the next message box with the button of that text and gives back its message.</summary>
        public static string AnswerMessage(string button = "OK")
        {
            Form box = WaitForm<Form>(null);
            DateTime end = DateTime.Now.AddSeconds(30);
            while (box.GetType().Name != "MessageBoxForm" && DateTime.Now < end)
            {
                Thread.Sleep(100);
                box = WaitForm<Form>(null);
            }
            string message = Host.Invoke(() =>
            {
                string text = (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
                box.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
                return text;
            });
            // Mono never disposes a message box, and the host's main window owns it: left to the
            // finalizer at unload, it lays out the main window again and the run ends without results.
            Until(() => Host.Invoke(() => !box.Visible));
            Host.Invoke(() => box.Dispose());
            return message;
        }

        /// <summary>Finds a control of the form by name, anywhere in it.</summary>
        public static T Find<T>(Control parent, string name) where T : Control
            => Host.Invoke(() => (T)parent.Controls.Find(name, true).First());

        public static void Click(Control parent, string button)
            => Host.Invoke(() => Find<Button>(parent, button).PerformClick());

        /// <summary>One FTP call on a connection of its own, made with FluentFTP's async calls.</summary>
        static T Ftp<T>(Func<FtpClient, Task<T>> call) => Task.Run(async () =>
        {
            config c = config.Instance();
            using (var client = new FtpClient(c.FtpHost, c.FtpPort, c.FtpUser, c.FtpPassword))
            {
                await client.ConnectAsync();
                T result = await call(client);
                await client.DisconnectAsync();
                return result;
            }
        }).Result;

        public static void FtpPut(string path, string text)
            => Ftp(f => f.UploadAsync(Encoding.UTF8.GetBytes(text), path, FtpRemoteExists.Overwrite, true));

        /// <summary>The text of a file on the FTP server, or null while it is not there.</summary>
        public static string FtpText(string path)
        {
            byte[] bytes = Ftp(f => f.DownloadAsync(path, CancellationToken.None));
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        /// <summary>Waits until the condition holds (async work such as FTP callbacks).</summary>
        public static void Until(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not met");
                Thread.Sleep(100);
            }
        }
    }
}
