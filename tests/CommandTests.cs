using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LANKeeperMini.Tests
{
    public class CommandTests
    {
        [Fact]
        public void WifiProfilesAreListedAndConnectReportsTheResult()
        {
            Lan.Reset(null);
            MiniForm form = Lan.Start();
            ComboBox wifi = Lan.Find<ComboBox>(form);
            Assert.Equal(new[] { "Home", "Office" }, wifi.Items.Cast<string>());
            Button connect = Lan.Button(form, "Подключить");

            wifi.Text = "Home";
            connect.PerformClick();
            Lan.PumpUntil(() => Lan.Log(form).Contains("✓ Подключение к Wi-Fi Home"));

            wifi.Text = "Nowhere";
            connect.PerformClick();
            Lan.PumpUntil(() => Lan.Log(form).Contains("Ошибка команды (1)"));
            Assert.Equal("Nowhere", Lan.Saved().PreferredWifi);
            Lan.Close(form);
        }

        [Fact]
        public void FlushDnsRunsIpconfig()
        {
            Lan.Reset(null);
            MiniForm form = Lan.Start();
            Lan.Button(form, "Очистить DNS").PerformClick();
            Lan.PumpUntil(() => Lan.Log(form).Contains("✓ DNS-кэш Windows очищен"));
            Assert.Contains("ipconfig /flushdns", Lan.Calls());
            Lan.Close(form);
        }

        [Fact]
        public void QuickLanSetupRunsTheScriptAsAdministrator()
        {
            Lan.Reset(null);
            MiniForm form = Lan.Start();
            Button setup = Lan.Button(form, "⚡ Быстрая настройка ЛВС (1 клик)");
            setup.PerformClick();
            Lan.PumpUntil(() => Lan.Log(form).Contains("✓ Быстрая настройка ЛВС выполнена"));
            Assert.Contains("'KeepConn'", Lan.Calls());
            Assert.True(setup.Enabled);
            Lan.Close(form);
        }

        [Fact]
        public void LostGatewayBringsWifiBackAndRenewsDhcpOnlyWhenTicked()
        {
            Lan.Reset(new MiniConfig { PreferredWifi = "Home" });
            MiniForm form = Lan.Start();
            try
            {
                Lan.Ip("link set lan0 down");
                Lan.Check(form);
                Assert.Contains("netsh wlan connect name=Home", Lan.Calls());
                Assert.Contains("Потеряна связь — автопереподключение к Wi-Fi «Home»...", Lan.Log(form));
                Lan.Check(form);
                Assert.DoesNotContain("ipconfig /renew", Lan.Calls());
                Lan.Check(form);
                Assert.Contains("ipconfig /renew", Lan.Calls());
                Assert.Equal("● Нет связи со шлюзом ЛВС — активен поиск восстановления", Lan.Status(form).Text);
                Lan.Close(form);

                Lan.Reset(new MiniConfig { PreferredWifi = "Home", AutoReconnectWifi = false, AutoDhcpRenew = false });
                form = Lan.Start();
                for (int i = 0; i < 3; i++) Lan.Check(form);
                Assert.DoesNotContain("wlan connect", Lan.Calls());
                Assert.DoesNotContain("/renew", Lan.Calls());
                Lan.Close(form);
            }
            finally
            {
                Lan.Ip("link set lan0 up");
                Lan.Ip("route replace default via 10.77.0.1");
            }
        }
    }
}
