using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace LANKeeperMini.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartListsConfiguredDrivesAndImportsMappedOnesWhenNoneAreListed()
        {
            Lan.Reset(new MiniConfig
            {
                Drives =
                {
                    new DriveItem { Id = "z1", Letter = "Z:", UncPath = Lan.Docs },
                    new DriveItem { Id = "u1", Letter = "", UncPath = Lan.Docs }
                }
            });
            MiniForm form = Lan.Start();
            Assert.StartsWith("LAN Keeper Mini v1.0", form.Text);
            Assert.Equal(new[] { "Z:", "UNC" }, Lan.Find<ListView>(form).Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
            Lan.Close(form);

            Lan.Reset(null);
            Assert.True(NativeWin32.MountDrive(Lan.Docs, "Y:", "", "").Item1);
            form = Lan.Start();
            DriveItem imported = Lan.Saved().Drives.Single();
            Assert.Equal("Y:", imported.Letter);
            Assert.Equal(Lan.Docs, imported.UncPath);
            Lan.Close(form);
        }

        [Fact]
        public void MinimizedStartHidesTheWindow()
        {
            Lan.Reset(null);
            MiniForm form = Lan.Start(true);
            Assert.False(form.Visible);
            Lan.Close(form);
        }

        [Fact]
        public void PauseAndResumeChangeTheButtonAndTheLog()
        {
            Lan.Reset(null);
            MiniForm form = Lan.Start();
            Button pause = Lan.Button(form, "⏸ Пауза");
            pause.PerformClick();
            Assert.Equal("▶ Пуск", pause.Text);
            Assert.Contains("поставлена на паузу", Lan.Log(form));
            pause.PerformClick();
            Assert.Equal("⏸ Пауза", pause.Text);
            Assert.Contains("возобновлена", Lan.Log(form));
            Lan.Close(form);
        }

        [Fact]
        public void SettingsAreSavedAndAutostartWritesTheRunValue()
        {
            string[] boxes = { "Автовозврат Wi-Fi при обрыве", "Обновлять IP (DHCP renew) при потере шлюза", "Сворачивать в трей при закрытии окна" };
            Lan.Reset(null);
            MiniForm form = Lan.Start();
            foreach (string box in boxes) Lan.CheckBox(form, box).Checked = false;
            MiniConfig saved = Lan.Saved();
            Assert.False(saved.AutoReconnectWifi || saved.AutoDhcpRenew || saved.MinimizeToTray);

            CheckBox autostart = Lan.CheckBox(form, "Автозапуск с Windows (тихо в трей)");
            autostart.Checked = true;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Lan.RunKey))
            {
                Assert.Equal("\"" + Application.ExecutablePath + "\" --minimized", key.GetValue("LANKeeperMini"));
            }
            autostart.Checked = false;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Lan.RunKey))
            {
                Assert.Null(key.GetValue("LANKeeperMini"));
            }
            Lan.Close(form);

            form = Lan.Start();
            Assert.All(boxes, box => Assert.False(Lan.CheckBox(form, box).Checked));
            Lan.Close(form);
        }

        [Fact]
        public void ClosingHidesToTheTrayOnlyWhileTheBoxIsTicked()
        {
            Lan.Reset(null);
            MiniForm form = Lan.Start();
            form.Close();
            Lan.PumpUntil(() => !form.Visible);
            Assert.False(form.IsDisposed);

            Lan.CheckBox(form, "Сворачивать в трей при закрытии окна").Checked = false;
            form.Close();
            Assert.True(form.IsDisposed);
        }
    }
}
