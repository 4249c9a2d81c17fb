using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANKeeperMini.Tests
{
    // Drives the real MiniForm through its controls, inside stubs/lan, with the stand-ins' state in $STUBS_STATE.
    internal static class Lan
    {
        public static readonly string State = Environment.GetEnvironmentVariable("STUBS_STATE");
        public static readonly string Docs = @"\\10.77.0.1\docs";
        public static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LANKeeperMini", "config.json");
        public static readonly string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // A clean state: no config, mappings or credentials; the share \\10.77.0.1\docs and the Wi-Fi profiles Home and Office.
        public static void Reset(MiniConfig cfg)
        {
            Assert.False(string.IsNullOrEmpty(State), "run the tests inside stubs/lan");
            foreach (string link in Directory.GetFileSystemEntries(Environment.CurrentDirectory).Where(p => Path.GetFileName(p).Contains('\\')))
            {
                File.Delete(link);
            }
            foreach (string dir in new[] { "drives", "credentials", "shares", "wlan" })
            {
                if (Directory.Exists(Path.Combine(State, dir))) Directory.Delete(Path.Combine(State, dir), true);
            }
            File.Delete(Path.Combine(State, "calls.log"));
            File.Delete(ConfigPath);
            Directory.CreateDirectory(Path.Combine(State, "shares", "10.77.0.1", "docs"));
            Directory.CreateDirectory(Path.Combine(State, "wlan"));
            File.WriteAllText(Path.Combine(State, "wlan", "Home"), "");
            File.WriteAllText(Path.Combine(State, "wlan", "Office"), "");
            if (cfg != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, new JavaScriptSerializer().Serialize(cfg));
            }
        }

        // Opens the window as Program does and waits for the first check and the Wi-Fi list.
        public static MiniForm Start(bool minimized = false)
        {
            MiniForm form = new MiniForm(minimized);
            form.Show();
            PumpUntil(() => Status(form).Text != "● Проверка локальной сети..." && Find<ComboBox>(form).Items.Count > 0);
            return form;
        }

        // Closes the window for good, once no check is running.
        public static void Close(MiniForm form)
        {
            FieldInfo checking = typeof(MiniForm).GetField("_checking", BindingFlags.NonPublic | BindingFlags.Instance);
            PumpUntil(() => !(bool)checking.GetValue(form));
            CheckBox(form, "Сворачивать в трей при закрытии окна").Checked = false;
            form.Close();
            form.Dispose();
        }

        public static void PumpUntil(Func<bool> done, int seconds = 20)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done() && sw.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done(), "timed out waiting for the form");
        }

        // A forced check by "↻ Переподключить всё": the header is cleared and filled again when it ends.
        public static void Check(MiniForm form)
        {
            Label status = Status(form);
            status.Text = "";
            Button(form, "↻ Переподключить всё").PerformClick();
            PumpUntil(() => status.Text != "");
        }

        // Opens a dialog with a button, then acts on each window of the given titles once it shows.
        public static void WithDialogs(Action open, params Tuple<string, Action<Form>>[] handlers)
        {
            var pending = handlers.ToList();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    var h = pending.FirstOrDefault(p => p.Item1 == f.Text);
                    if (h == null) continue;
                    pending.Remove(h);
                    h.Item2(f);
                }
            };
            timer.Start();
            open();
            timer.Stop();
            timer.Dispose();
            Assert.Empty(pending);
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T inner in All<T>(c)) yield return inner;
            }
        }

        public static T Find<T>(Control root) where T : Control
        {
            return All<T>(root).First();
        }

        public static Button Button(Control root, string text)
        {
            return All<Button>(root).First(b => b.Text == text);
        }

        public static CheckBox CheckBox(Control root, string text)
        {
            return All<CheckBox>(root).First(b => b.Text == text);
        }

        public static Label Status(Control root)
        {
            return All<Label>(root).First(l => l.Text.StartsWith("●"));
        }

        public static string Log(Control root)
        {
            return All<Label>(root).First(l => l.Text.StartsWith("[") || l.Text.StartsWith("Готово к работе")).Text;
        }

        public static ListViewItem Row(Control root, string letter)
        {
            return Find<ListView>(root).Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == letter);
        }

        public static MiniConfig Saved()
        {
            return new JavaScriptSerializer().Deserialize<MiniConfig>(File.ReadAllText(ConfigPath));
        }

        public static string Calls()
        {
            string path = Path.Combine(State, "calls.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static void Ip(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("ip", args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
