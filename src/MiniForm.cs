/*
 * Keeps the local network and a list of network shares reachable, with a dark window and a tray
 * icon that show their state. A WinForms timer, the Shown event, several buttons and tray items
 * all call RunWatchdogTickAsync. It finds the first live IPv4 interface with a gateway and pings
 * that gateway, retries Wi-Fi or renews DHCP after failures, then probes and remounts each drive
 * and repaints the header, tray and list. Settings live in one MiniConfig loaded from a JSON file
 * under roaming app data, and every UI toggle writes straight back to it. Drive credentials go
 * through NativeWin32, keyed by each drive's Id, and admin-only system tuning runs as an encoded
 * PowerShell command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text;
using System.Security.Principal;

namespace LANKeeperMini
{
    /// <summary>
    /// Main window. When tray mode is on, closing it by hand only hides it, so the watchdog timer
    /// keeps running until ExitApp sets _forceExit.
    /// </summary>
    public class MiniForm : Form
    {
        /// <summary>
        /// Set once in the constructor and reused by LoadConfig and SaveConfig.
        /// </summary>
        private readonly string _configPath;
        /// <summary>
        /// The single in-memory configuration; handlers change a field and then call SaveConfig,
        /// which writes the whole object back.
        /// </summary>
        private MiniConfig _cfg;
        /// <summary>
        /// Set only by ExitApp, so that OnFormClosing stops turning a close into a hide.
        /// </summary>
        private bool _forceExit = false;
        /// <summary>
        /// While true, timer ticks return at once, but forced ticks (reconnect-all, setup, new
        /// drive) still run.
        /// </summary>
        private bool _paused = false;
        /// <summary>
        /// Guard against overlapping checks: ticks await slow pings and mounts, and a timer tick or
        /// button click that arrives meanwhile returns at once.
        /// </summary>
        private bool _checking = false;
        /// <summary>
        /// Consecutive ticks without a gateway reply; reset by a successful ping or by a DHCP
        /// renew, and a renew needs it to reach 3.
        /// </summary>
        private int _gwFailCount = 0;
        /// <summary>
        /// Starts at MinValue so the first Wi-Fi retry is allowed at once; later retries need more
        /// than 20 s since the last one.
        /// </summary>
        private DateTime _lastWifiTry = DateTime.MinValue;
        /// <summary>
        /// Same throttle scheme for DHCP renew, with a 90 s gap.
        /// </summary>
        private DateTime _lastDhcpTry = DateTime.MinValue;
        /// <summary>
        /// Last status string per drive Id, used to detect online/offline transitions; a drive with
        /// no entry counts as "", so its first result raises no loss balloon.
        /// </summary>
        private readonly Dictionary<string, string> _prevDriveState = new Dictionary<string, string>();
        /// <summary>
        /// Successful remounts per drive Id for the list column; kept in memory only, so it starts
        /// at zero each run.
        /// </summary>
        private readonly Dictionary<string, int> _reconnectCounts = new Dictionary<string, int>();

        /// <summary>
        /// Header status line, rewritten with text and colour on every tick.
        /// </summary>
        private Label _lblNetStatus;
        private Label _lblAdapter;
        private ListView _lvDrives;
        private ComboBox _cbWifi;
        private CheckBox _chkWifiAuto;
        private CheckBox _chkDhcpAuto;
        private CheckBox _chkAutostart;
        private CheckBox _chkTrayClose;
        /// <summary>
        /// Shows only the latest message, because SetLog overwrites it.
        /// </summary>
        private Label _lblLog;
        private Button _btnQuickSetup;
        private Button _btnReconnAll;
        private Button _btnPause;
        private NotifyIcon _tray;
        private ToolStripMenuItem _trayStatusItem;
        private ToolStripMenuItem _trayPauseItem;
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so its handler can touch controls between
        /// awaits.
        /// </summary>
        private System.Windows.Forms.Timer _watchdogTimer;

        /// <summary>
        /// Palette; green, amber, red and muted also act as the status colours for the header, list
        /// rows and tray badge.
        /// </summary>
        private readonly Color C_BG = Color.FromArgb(11, 15, 23);
        private readonly Color C_CARD = Color.FromArgb(19, 27, 43);
        private readonly Color C_BORDER = Color.FromArgb(30, 43, 69);
        private readonly Color C_TEXT = Color.FromArgb(241, 245, 249);
        private readonly Color C_MUTED = Color.FromArgb(148, 163, 184);
        private readonly Color C_BLUE = Color.FromArgb(37, 99, 235);
        private readonly Color C_GREEN = Color.FromArgb(16, 185, 129);
        private readonly Color C_AMBER = Color.FromArgb(245, 158, 11);
        private readonly Color C_RED = Color.FromArgb(239, 68, 68);

        /// <summary>
        /// Order matters: the config must load before BuildUi because the controls seed from _cfg,
        /// and the UI and tray must exist before importing drives, because import calls SetLog and
        /// fills the list.
        /// </summary>
        public MiniForm(bool startMinimized)
        {
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LANKeeperMini");
            // Creates the folder so that SaveConfig's WriteAllText has a directory to write into.
            if (!Directory.Exists(appData)) Directory.CreateDirectory(appData);
            _configPath = Path.Combine(appData, "config.json");
            _cfg = LoadConfig();

            // The title gets an extra marker when the process runs elevated.
            Text = "LAN Keeper Mini v1.0" + (IsAdmin() ? "  [Администратор]" : "");
            Size = new Size(680, 610);
            MinimumSize = new Size(640, 560);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = C_BG;
            ForeColor = C_TEXT;
            Font = new Font("Segoe UI", 9.5f);
            Icon = AppIcons.CreateStatusIcon();

            BuildUi();
            BuildTray();

            // First run, or an empty list: existing Windows mappings are imported quietly; silent
            // only suppresses the "nothing found" message.
            if (_cfg.Drives.Count == 0)
            {
                ImportWindowsDrives(true);
            }
            RefreshDrivesList();
            LoadWifiProfiles();

            // The interval is clamped to at least 5 s: IntervalSec 0 or 3 gives 5000 ms, and 30
            // gives 30000 ms. It is read only here, so later config changes need a restart.
            _watchdogTimer = new System.Windows.Forms.Timer { Interval = Math.Max(5, _cfg.IntervalSec) * 1000 };
            // Async void handler; overlap is prevented by the _checking guard, not by the timer.
            _watchdogTimer.Tick += async (s, e) => await RunWatchdogTickAsync(false);
            _watchdogTimer.Start();

            // The first check waits for Shown; when the app is started minimized the window is
            // hidden right away and the check still runs.
            this.Shown += async (s, e) =>
            {
                if (startMinimized) Hide();
                await RunWatchdogTickAsync(false);
            };
        }

        /// <summary>
        /// Builds every control. The fields it assigns are later read by the tick, the dialogs and
        /// SetLog, so it must run before any of them.
        /// </summary>
        private void BuildUi()
        {
            Panel root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
            Controls.Add(root);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = C_CARD, Padding = new Padding(14, 10, 14, 10) };
            header.Paint += DrawCardBorder;
            Label hlTitle = new Label { Text = "LAN Keeper Mini — быстрая защита ЛВС и дисков", Font = new Font("Segoe UI", 12.5f, FontStyle.Bold), ForeColor = C_TEXT, AutoSize = true, Location = new Point(14, 9) };
            _lblNetStatus = new Label { Text = "● Проверка локальной сети...", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(6, 182, 212), AutoSize = true, Location = new Point(14, 36) };
            // Anchored right so the adapter text follows the header's right edge when the window
            // is resized.
            _lblAdapter = new Label { Text = "", Font = new Font("Segoe UI", 8.5f), ForeColor = C_MUTED, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(360, 37) };
            header.Controls.AddRange(new Control[] { hlTitle, _lblNetStatus, _lblAdapter });

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(0, 8, 0, 4), WrapContents = false };
            _btnQuickSetup = MakeBtn("⚡ Быстрая настройка ЛВС (1 клик)", C_BLUE, 232);
            _btnQuickSetup.Click += async (s, e) => await RunQuickLanSetupAsync();
            _btnReconnAll = MakeBtn("↻ Переподключить всё", Color.FromArgb(5, 150, 105), 165);
            // Forces a remount of every reachable drive, and works even while paused.
            _btnReconnAll.Click += async (s, e) => await RunWatchdogTickAsync(true);
            Button clrDns = MakeBtn("Очистить DNS", Color.FromArgb(27, 38, 59), 112);
            // Runs in the background through RunCmdQuick; the result shows in the log label.
            clrDns.Click += (s, e) => RunCmdQuick("ipconfig", "/flushdns", "DNS-кэш Windows очищен");
            _btnPause = MakeBtn("⏸ Пауза", Color.FromArgb(27, 38, 59), 92);
            _btnPause.Click += (s, e) => TogglePause();
            bar.Controls.AddRange(new Control[] { _btnQuickSetup, _btnReconnAll, clrDns, _btnPause });

            Panel drvCard = new Panel { Dock = DockStyle.Fill, BackColor = C_CARD, Padding = new Padding(12) };
            drvCard.Paint += DrawCardBorder;
            Panel listHdr = new Panel { Dock = DockStyle.Top, Height = 36 };
            Label lblDrv = new Label { Text = "Сетевые диски под защитой Keep-Alive:", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = C_TEXT, AutoSize = true, Location = new Point(0, 8) };
            FlowLayoutPanel listBtns = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 1, 0, 0), BackColor = Color.Transparent };
            Button addBtn = MakeBtn("＋ Добавить", C_BLUE, 96);
            addBtn.Height = 29;
            addBtn.Click += (s, e) => ShowAddDriveDialog();
            Button impBtn = MakeBtn("⬇ Импорт", Color.FromArgb(27, 38, 59), 88);
            impBtn.Height = 29;
            impBtn.Click += (s, e) => ImportWindowsDrives(false);
            Button delBtn = MakeBtn("Удалить", Color.FromArgb(127, 29, 29), 76);
            delBtn.Height = 29;
            delBtn.Margin = new Padding(0);
            delBtn.Click += (s, e) => RemoveSelectedDrive();
            listBtns.Controls.AddRange(new Control[] { addBtn, impBtn, delBtn });
            listHdr.Controls.Add(listBtns);
            listHdr.Controls.Add(lblDrv);

            // Each row's Tag holds its DriveItem, which is how remove and open find the config
            // entry behind a row.
            _lvDrives = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = false, BackColor = Color.FromArgb(14, 20, 32), ForeColor = C_TEXT, BorderStyle = BorderStyle.FixedSingle, HeaderStyle = ColumnHeaderStyle.Nonclickable };
            _lvDrives.Columns.Add("Статус", 105);
            _lvDrives.Columns.Add("Диск", 55);
            _lvDrives.Columns.Add("Сетевой путь (UNC)", 260);
            _lvDrives.Columns.Add("Пинг", 70);
            _lvDrives.Columns.Add("Восст.", 60);
            _lvDrives.DoubleClick += (s, e) => OpenSelectedDrive();
            drvCard.Controls.Add(_lvDrives);
            drvCard.Controls.Add(listHdr);

            Panel cfgCard = new Panel { Dock = DockStyle.Bottom, Height = 148, BackColor = C_CARD, Padding = new Padding(12, 10, 12, 10) };
            cfgCard.Paint += DrawCardBorder;
            Label lblWifi = new Label { Text = "Основная сеть Wi-Fi (автовозврат):", ForeColor = C_MUTED, AutoSize = true, Location = new Point(12, 14) };
            // Editable box: the user may type an SSID that is not in the loaded profile list.
            _cbWifi = new ComboBox { Location = new Point(236, 10), Width = 240, BackColor = Color.FromArgb(14, 20, 32), ForeColor = C_TEXT, FlatStyle = FlatStyle.Flat };
            // Seeded before the TextChanged handler is attached, so this assignment triggers no
            // save.
            _cbWifi.Text = _cfg.PreferredWifi;
            // Saves on every text change, including each keystroke and the reset done by
            // LoadWifiProfiles.
            _cbWifi.TextChanged += (s, e) => { _cfg.PreferredWifi = _cbWifi.Text.Trim(); SaveConfig(); };
            Button wifiBtn = MakeBtn("Подключить", Color.FromArgb(27, 38, 59), 110);
            wifiBtn.Location = new Point(484, 9);
            wifiBtn.Height = 27;
            // Does nothing for a blank box; quotes are stripped from the SSID so it cannot break
            // out of the quoted netsh argument.
            wifiBtn.Click += (s, e) =>
            {
                if (!string.IsNullOrWhiteSpace(_cbWifi.Text))
                    RunCmdQuick("netsh", $"wlan connect name=\"{_cbWifi.Text.Trim().Replace("\"", "")}\"", $"Подключение к Wi-Fi {_cbWifi.Text.Trim()}");
            };

            _chkWifiAuto = new CheckBox { Text = "Автовозврат Wi-Fi при обрыве", Checked = _cfg.AutoReconnectWifi, AutoSize = true, Location = new Point(12, 46), ForeColor = C_TEXT };
            _chkWifiAuto.CheckedChanged += (s, e) => { _cfg.AutoReconnectWifi = _chkWifiAuto.Checked; SaveConfig(); };
            _chkDhcpAuto = new CheckBox { Text = "Обновлять IP (DHCP renew) при потере шлюза", Checked = _cfg.AutoDhcpRenew, AutoSize = true, Location = new Point(280, 46), ForeColor = C_TEXT };
            _chkDhcpAuto.CheckedChanged += (s, e) => { _cfg.AutoDhcpRenew = _chkDhcpAuto.Checked; SaveConfig(); };

            _chkTrayClose = new CheckBox { Text = "Сворачивать в трей при закрытии окна", Checked = _cfg.MinimizeToTray, AutoSize = true, Location = new Point(12, 74), ForeColor = C_TEXT };
            _chkTrayClose.CheckedChanged += (s, e) => { _cfg.MinimizeToTray = _chkTrayClose.Checked; SaveConfig(); };
            // The initial state comes from the registry, not the config, and the handler writes
            // the registry directly.
            _chkAutostart = new CheckBox { Text = "Автозапуск с Windows (тихо в трей)", Checked = IsAutostartEnabled(), AutoSize = true, Location = new Point(280, 74), ForeColor = C_TEXT };
            _chkAutostart.CheckedChanged += (s, e) => SetAutostart(_chkAutostart.Checked);

            // AutoSize is off and the size is fixed, so long messages wrap within the card instead
            // of stretching it.
            _lblLog = new Label { Text = "Готово к работе. Двойной клик по диску открывает его в Проводнике.", ForeColor = C_MUTED, Font = new Font("Segoe UI", 8.5f), AutoSize = false, Size = new Size(610, 32), Location = new Point(12, 106) };
            cfgCard.Controls.AddRange(new Control[] { lblWifi, _cbWifi, wifiBtn, _chkWifiAuto, _chkDhcpAuto, _chkTrayClose, _chkAutostart, _lblLog });

            // Bottom strip of link buttons that open web pages in the default browser.
            Panel brandBar = new Panel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(0, 8, 0, 0) };
            FlowLayoutPanel leftBrand = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
            Label lblEco = new Label { Text = "НАШ СОФТ:", Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = Color.FromArgb(100, 116, 139), AutoSize = true, Margin = new Padding(0, 6, 8, 0) };
            Button vpnBtn = MakeEcoBtn("⚡ VPN", "https://examplesoft.example/", "Examplesoft VPN — безопасный сетевой туннель (examplesoft.example)", 84);
            vpnBtn.Margin = new Padding(0, 0, 6, 0);
            Button drvMasterBtn = MakeEcoBtn("⚙ DriverMaster", "https://drivermaster.examplesoft.example/", "Examplesoft DriverMaster — драйверы ПК и сетевых карт (drivermaster.examplesoft.example)", 128);
            leftBrand.Controls.AddRange(new Control[] { lblEco, vpnBtn, drvMasterBtn });
            Button proBtn = MakeEcoBtn("↗ LAN Keeper PRO", "https://examplesoft.example/lan/", "Полная версия с картой сети, обозревателем файлов и графиками", 134);
            proBtn.Dock = DockStyle.Right;
            brandBar.Controls.Add(leftBrand);
            brandBar.Controls.Add(proBtn);

            // Spacer panels that separate the docked cards.
            Panel gapBottom = new Panel { Dock = DockStyle.Bottom, Height = 8 };
            Panel gapTop = new Panel { Dock = DockStyle.Top, Height = 6 };

            // Docking lays out the last-added control first, so the bottom and top strips claim
            // their edges before drvCard, which is added first and fills whatever space remains.
            root.Controls.Add(drvCard);
            root.Controls.Add(gapTop);
            root.Controls.Add(bar);
            root.Controls.Add(header);
            root.Controls.Add(gapBottom);
            root.Controls.Add(cfgCard);
            root.Controls.Add(brandBar);
        }

        /// <summary>
        /// Shared Paint handler for the card panels. Width and height are reduced by 1 because
        /// DrawRectangle includes the far edge, so a 200 px panel is outlined from 0 to 199.
        /// </summary>
        private void DrawCardBorder(object sender, PaintEventArgs e)
        {
            Control c = (Control)sender;
            using (Pen p = new Pen(C_BORDER, 1))
            {
                e.Graphics.DrawRectangle(p, 0, 0, c.Width - 1, c.Height - 1);
            }
        }

        /// <summary>
        /// Standard flat action button, 32 px high with an 8 px right margin for spacing in flow
        /// panels; callers override Height, Location or Margin as needed.
        /// </summary>
        private Button MakeBtn(string text, Color bg, int width)
        {
            Button b = new Button
            {
                Text = text,
                Width = width,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = bg,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 8, 0)
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(41, 58, 91);
            b.FlatAppearance.BorderSize = 1;
            return b;
        }

        /// <summary>
        /// Smaller link button with a hover colour and a tooltip. A click opens the url through the
        /// shell, and any launch failure is swallowed.
        /// </summary>
        private Button MakeEcoBtn(string text, string url, string tip, int width)
        {
            Button b = new Button
            {
                Text = text,
                Width = width,
                Height = 26,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(18, 26, 43),
                ForeColor = Color.FromArgb(203, 213, 225),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(34, 48, 77);
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(26, 39, 66);

            ToolTip tt = new ToolTip();
            tt.SetToolTip(b, tip);

            b.Click += (s, e) =>
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            };
            return b;
        }

        /// <summary>
        /// The tray menu calls the same methods as the window buttons. The disabled first item
        /// serves as a status line that each tick rewrites, and TogglePause relabels the pause
        /// item.
        /// </summary>
        private void BuildTray()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            _trayStatusItem = new ToolStripMenuItem("Сеть: проверка...") { Enabled = false };
            ToolStripMenuItem openItem = new ToolStripMenuItem("Открыть LAN Keeper Mini", null, (s, e) => BringToFrontSafe());
            ToolStripMenuItem reconItem = new ToolStripMenuItem("↻ Переподключить все диски", null, async (s, e) => await RunWatchdogTickAsync(true));
            ToolStripMenuItem setupItem = new ToolStripMenuItem("⚡ Быстрая настройка ЛВС", null, async (s, e) => await RunQuickLanSetupAsync());
            _trayPauseItem = new ToolStripMenuItem("⏸ Пауза защиты", null, (s, e) => TogglePause());
            ToolStripMenuItem exitItem = new ToolStripMenuItem("✕ Выход", null, (s, e) => ExitApp());
            menu.Items.AddRange(new ToolStripItem[] { _trayStatusItem, new ToolStripSeparator(), openItem, reconItem, setupItem, _trayPauseItem, new ToolStripSeparator(), exitItem });

            // Starts green; UpdateTrayBadge later swaps in icons of other colours.
            _tray = new NotifyIcon
            {
                Icon = AppIcons.CreateStatusIcon(C_GREEN),
                Text = "LAN Keeper Mini — защита ЛВС и сетевых дисков",
                ContextMenuStrip = menu,
                Visible = true
            };
            _tray.DoubleClick += (s, e) => BringToFrontSafe();
            // A left click restores the window as well, while a right click still opens the
            // context menu.
            _tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) BringToFrontSafe(); };
        }

        /// <summary>
        /// Show makes a hidden form visible, Normal undoes a minimize, and Activate brings it to
        /// the foreground; all three are needed when the window is restored from the tray.
        /// </summary>
        public void BringToFrontSafe()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Only a close by the user is turned into a hide; shutdown, Application.Exit and ExitApp
        /// (via _forceExit) go through to real teardown.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_forceExit && _cfg.MinimizeToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                _tray.ShowBalloonTip(2500, "LAN Keeper Mini", "Свернуто в трей. Автопереподключение сети и дисков работает в фоне.", ToolTipIcon.Info);
                return;
            }
            // Stops the timer and removes the tray icon before the form closes, so no tick or icon
            // outlives the window.
            _watchdogTimer.Stop();
            _tray.Visible = false;
            _tray.Dispose();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The flag must be set before Close, otherwise OnFormClosing would cancel the close while
        /// tray mode is on.
        /// </summary>
        private void ExitApp()
        {
            _forceExit = true;
            Close();
            Application.Exit();
        }

        /// <summary>
        /// Flips the pause state and updates both button labels. The badge turns muted while
        /// paused, and later ticks keep it muted too.
        /// </summary>
        private void TogglePause()
        {
            _paused = !_paused;
            _btnPause.Text = _paused ? "▶ Пуск" : "⏸ Пауза";
            _trayPauseItem.Text = _paused ? "▶ Возобновить защиту" : "⏸ Пауза защиты";
            SetLog(_paused ? "Защита Keep-Alive поставлена на паузу." : "Защита Keep-Alive возобновлена.", _paused ? C_AMBER : C_GREEN);
            UpdateTrayBadge(_paused ? C_MUTED : C_GREEN);
        }

        /// <summary>
        /// One watchdog pass: check the gateway, try recovery, then check each drive and redraw. It
        /// runs on the UI thread and pushes blocking work into Task.Run. forceRemount skips the
        /// liveness listing so every reachable drive is remounted, and it ignores pause.
        /// </summary>
        private async Task RunWatchdogTickAsync(bool forceRemount)
        {
            // A pass already running, or a pause without force, makes this call return without
            // doing anything.
            if (_checking || (_paused && !forceRemount)) return;
            _checking = true;
            try
            {
                string gwIp = "";
                string ifInfo = "Нет активной сети";
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    {
                        IPInterfaceProperties ipProps = ni.GetIPProperties();
                        var gateway = ipProps.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                        var unicast = ipProps.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                        if (gateway != null && unicast != null)
                        {
                            gwIp = gateway.Address.ToString();
                            ifInfo = ni.Name + " (" + unicast.Address + ")";
                            break;
                        }
                    }
                }
                bool gwOk = false;
                long gwMs = -1;
                // No gateway found means no ping, so gwOk stays false and the tick counts as a
                // failure.
                if (!string.IsNullOrEmpty(gwIp))
                {
                    // The ping blocks, so it runs on the thread pool with a 900 ms timeout; gwOk
                    // and gwMs are captured and read after the await.
                    await Task.Run(() =>
                    {
                        try
                        {
                            using (Ping p = new Ping())
                            {
                                PingReply r = p.Send(gwIp, 900);
                                if (r != null && r.Status == IPStatus.Success)
                                {
                                    gwOk = true;
                                    gwMs = r.RoundtripTime;
                                }
                            }
                        }
                        catch { }
                    });
                }

                if (!gwOk)
                {
                    _gwFailCount++;
                    if (_cfg.AutoReconnectWifi && !string.IsNullOrWhiteSpace(_cfg.PreferredWifi))
                    {
                        // Throttle: with 5 s ticks, a retry at t=0 blocks those at 5–20 s, and the
                        // next is made at about 25 s.
                        if ((DateTime.Now - _lastWifiTry).TotalSeconds > 20)
                        {
                            _lastWifiTry = DateTime.Now;
                            string ssid = _cfg.PreferredWifi.Trim();
                            await Task.Run(() => RunHidden("netsh", $"wlan connect name=\"{ssid.Replace("\"", "")}\"", 8000));
                            SetLog("Потеряна связь — автопереподключение к Wi-Fi «" + ssid + "»...", C_AMBER);
                        }
                    }
                    // A renew needs 3 failed ticks in a row and more than 90 s since the last
                    // renew. With 10 s ticks, failures at 0, 10 and 20 s renew at 20 s and reset
                    // the count, and the next renew is made at 120 s.
                    if (_cfg.AutoDhcpRenew && _gwFailCount >= 3)
                    {
                        if ((DateTime.Now - _lastDhcpTry).TotalSeconds > 90)
                        {
                            _lastDhcpTry = DateTime.Now;
                            _gwFailCount = 0;
                            // May block for up to 18 s; the whole pass waits for it.
                            await Task.Run(() => RunHidden("ipconfig", "/renew", 18000));
                            SetLog("Выполнено автообновление IP-адреса (DHCP renew).", C_AMBER);
                        }
                    }
                }
                else
                {
                    _gwFailCount = 0;
                }

                int driveOk = 0;
                int driveTotal = _cfg.Drives.Count;
                var displayRows = new List<Tuple<DriveItem, string, string, int>>();
                // Loops over a copy because, during each await, UI handlers can add or remove
                // drives in _cfg.Drives.
                foreach (DriveItem drv in _cfg.Drives.ToList())
                {
                    string host = ExtractHost(drv.UncPath);
                    // A letter is probed at its root: "Z:" and "Z:\" both become "Z:\". A drive
                    // without a letter is probed by its UNC path.
                    string target = !string.IsNullOrWhiteSpace(drv.Letter) ? drv.Letter.TrimEnd('\\') + "\\" : drv.UncPath;

                    string status = "Отключён";
                    string pingText = "—";
                    int reconn = _reconnectCounts.ContainsKey(drv.Id) ? _reconnectCounts[drv.Id] : 0;

                    // Three stages on the thread pool: a TCP 445 probe within 1.5 s (failure gives
                    // the no-connection status), a directory listing (skipped when forced), then a
                    // mount with credentials. The status strings are compared later, so they must
                    // match exactly.
                    await Task.Run(() =>
                    {
                        long ms;
                        if (!ProbeTcp445(host, 1500, out ms))
                        {
                            status = "Нет связи";
                            return;
                        }
                        pingText = ms + " мс";
                        // When forced, alive is false without touching the share, so the remount
                        // below always runs.
                        bool alive = !forceRemount && TouchDirectory(target);
                        if (alive)
                        {
                            status = "В сети";
                            return;
                        }
                        string user = drv.Username ?? "";
                        string pass = "";
                        // Stored credentials replace the config Username; if the lookup returns
                        // null, the mount uses Username with an empty password.
                        if (drv.HasCred)
                        {
                            var creds = NativeWin32.LoadCredential(drv.Id);
                            if (creds != null) { user = creds.Item1; pass = creds.Item2; }
                        }
                        var result = NativeWin32.MountDrive(drv.UncPath, drv.Letter, user, pass);
                        // Success needs both the mount result flag and a listing that works
                        // afterwards.
                        if (result.Item1 && TouchDirectory(target))
                        {
                            status = "В сети";
                            reconn++;
                            _reconnectCounts[drv.Id] = reconn;
                        }
                        else
                        {
                            status = "Ошибка";
                        }
                    });

                    // Read the previous status before overwriting it; an unknown drive reads as
                    // "".
                    string prev = _prevDriveState.ContainsKey(drv.Id) ? _prevDriveState[drv.Id] : "";
                    _prevDriveState[drv.Id] = status;

                    if (status == "В сети")
                    {
                        driveOk++;
                        // Recovery is logged after a failure state or on a forced pass, but the
                        // balloon appears only for a real recovery, not when a healthy drive is
                        // remounted on purpose.
                        if (prev == "Нет связи" || prev == "Ошибка" || forceRemount)
                        {
                            SetLog($"Диск {drv.Letter} ({drv.UncPath}) восстановлен.", C_GREEN);
                            if (prev == "Нет связи" || prev == "Ошибка")
                                _tray.ShowBalloonTip(3500, "Диск восстановлен", $"{drv.Letter} ({drv.UncPath}) снова в сети.", ToolTipIcon.Info);
                        }
                    }
                    else
                    {
                        // A loss is announced only on the change from online, so repeated failures
                        // do not repeat the balloon.
                        if (prev == "В сети")
                        {
                            SetLog($"Потеряна связь с {drv.Letter} ({drv.UncPath}) — переподключение...", C_AMBER);
                            _tray.ShowBalloonTip(3500, "Потеряна связь с диском", $"{drv.Letter} недоступен. Автопереподключение активно.", ToolTipIcon.Warning);
                        }
                    }

                    // Rows are collected and the list is rebuilt once after the loop, so the
                    // ListView is never touched halfway through a pass.
                    displayRows.Add(Tuple.Create(drv, status, pingText, reconn));
                }

                _lblAdapter.Text = ifInfo;
                // Green when every drive is online or none are configured, amber when some are
                // down (for example 2/3), red whenever the gateway fails, whatever the drive
                // results.
                if (gwOk)
                {
                    _lblNetStatus.Text = string.Format("● ЛВС в норме • Шлюз {0} ({1} мс) • Диски: {2}/{3}", gwIp, gwMs, driveOk, driveTotal);
                    _lblNetStatus.ForeColor = (driveTotal > 0 && driveOk < driveTotal) ? C_AMBER : C_GREEN;
                }
                else
                {
                    _lblNetStatus.Text = "● Нет связи со шлюзом ЛВС — активен поиск восстановления";
                    _lblNetStatus.ForeColor = C_RED;
                }

                _trayStatusItem.Text = gwOk ? $"ЛВС ОК ({gwMs} мс) • Диски: {driveOk}/{driveTotal}" : "Нет связи со шлюзом ЛВС";
                _tray.Text = "LAN Keeper Mini — " + _trayStatusItem.Text;
                // The same colour rule drives the tray badge, but pause overrides it with muted.
                Color dot = gwOk ? ((driveTotal > 0 && driveOk < driveTotal) ? C_AMBER : C_GREEN) : C_RED;
                UpdateTrayBadge(_paused ? C_MUTED : dot);

                // Rebuilding inside BeginUpdate/EndUpdate avoids flicker; any row selection is
                // lost on every pass.
                _lvDrives.BeginUpdate();
                _lvDrives.Items.Clear();
                foreach (var row in displayRows)
                {
                    ListViewItem item = new ListViewItem(row.Item2 == "В сети" ? "● В сети" : "● " + row.Item2);
                    // Online rows are green, no-connection rows red, and any other status (mount
                    // error) amber.
                    item.ForeColor = row.Item2 == "В сети" ? C_GREEN : (row.Item2 == "Нет связи" ? C_RED : C_AMBER);
                    item.SubItems.Add(string.IsNullOrWhiteSpace(row.Item1.Letter) ? "UNC" : row.Item1.Letter);
                    item.SubItems.Add(row.Item1.UncPath);
                    item.SubItems.Add(row.Item3);
                    item.SubItems.Add(row.Item4.ToString());
                    item.Tag = row.Item1;
                    _lvDrives.Items.Add(item);
                }
                _lvDrives.EndUpdate();
            }
            finally
            {
                // Clears the guard even if the pass throws, so later ticks are not blocked for
                // good.
                _checking = false;
            }
        }

        /// <summary>
        /// Without elevation it offers a relaunch with the runas verb and exits only if that start
        /// succeeds; a declined elevation prompt throws, and the catch leaves this instance
        /// running.
        /// </summary>
        private async Task RunQuickLanSetupAsync()
        {
            if (!IsAdmin())
            {
                DialogResult dr = MessageBox.Show("Быстрая настройка ЛВС (профиль «Частная сеть», службы сетевого обнаружения, правила Брандмауэра, отключение авто-разрыва SMB autodisconnect и сна сетевой карты) требует прав Администратора.\n\nПерезапустить LAN Keeper Mini от имени Администратора?", "Быстрая настройка ЛВС", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (dr == DialogResult.Yes)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(Application.ExecutablePath) { Verb = "runas", UseShellExecute = true });
                        ExitApp();
                    }
                    catch { }
                }
                return;
            }
            // Disabled for the whole run so the script cannot be started twice in parallel.
            _btnQuickSetup.Enabled = false;
            SetLog("Выполняется быстрая настройка Windows для стабильной ЛВС...", Color.FromArgb(6, 182, 212));

            // One PowerShell script: it switches Public profiles to Private, sets the listed
            // services to Automatic and starts them, enables the discovery and sharing firewall
            // groups (English and Russian display names) on Private, disables SMB autodisconnect,
            // writes LanmanServer/LanmanWorkstation parameters, and turns off power management on
            // physical adapters. Most steps use SilentlyContinue so one failure does not stop the
            // rest.
            string psCommand = "Get-NetConnectionProfile | Where-Object { $_.NetworkCategory -eq 'Public' } | Set-NetConnectionProfile -NetworkCategory Private -ErrorAction SilentlyContinue; " +
                               "@('FDResPub','fdPHost','SSDPSRV','LanmanWorkstation','LanmanServer') | ForEach-Object { Set-Service -Name $_ -StartupType Automatic -ErrorAction SilentlyContinue; Start-Service -Name $_ -ErrorAction SilentlyContinue }; " +
                               "Enable-NetFirewallRule -DisplayGroup 'Network Discovery','Обнаружение сети','File and Printer Sharing','Общий доступ к файлам и принтерам' -Profile Private -ErrorAction SilentlyContinue; " +
                               "net config server /autodisconnect:-1 | Out-Null; " +
                               "New-ItemProperty -Path 'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters' -Name 'autodisconnect' -PropertyType DWord -Value 4294967295 -Force | Out-Null; " +
                               "New-ItemProperty -Path 'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters' -Name 'KeepConn' -PropertyType DWord -Value 65535 -Force | Out-Null; " +
                               "New-ItemProperty -Path 'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters' -Name 'SessTimeout' -PropertyType DWord -Value 120 -Force | Out-Null; " +
                               "Get-NetAdapter -Physical -ErrorAction SilentlyContinue | ForEach-Object { Disable-NetAdapterPowerManagement -Name $_.Name -NoRestart -ErrorAction SilentlyContinue }";

            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces;
            // this keeps the quotes and pipes in the script free of command-line quoting.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(psCommand));
            // Up to 30 s; RunHidden gives -1 on timeout or launch failure, otherwise the
            // PowerShell exit code.
            int rc = await Task.Run(() => RunHidden("powershell", $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {encoded}", 30000));

            _btnQuickSetup.Enabled = true;
            if (rc == 0)
            {
                SetLog("✓ Быстрая настройка ЛВС выполнена: Частная сеть, обнаружение, SMB KeepConn, сон NIC отключён.", C_GREEN);
                _tray.ShowBalloonTip(3500, "ЛВС настроена", "Windows оптимизирована против отвалов сетевых дисков и адаптера.", ToolTipIcon.Info);
            }
            else
            {
                SetLog("Настройка завершена с кодом " + rc + ". Проверьте права администратора.", C_AMBER);
            }
            // A forced pass follows, so drives are remounted under the new settings.
            await RunWatchdogTickAsync(true);
        }

        /// <summary>
        /// Modal dialog: the OK and Cancel buttons carry DialogResult, so clicking either closes it
        /// without extra handlers, and using disposes it afterwards.
        /// </summary>
        private void ShowAddDriveDialog()
        {
            using (Form f = new Form())
            {
                f.Text = "Добавить сетевой диск";
                f.Size = new Size(440, 290);
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.BackColor = C_BG;
                f.ForeColor = C_TEXT;

                Label lblUnc = new Label { Text = "Сетевой путь (UNC):", Location = new Point(16, 20), AutoSize = true };
                TextBox tUnc = new TextBox { Location = new Point(16, 42), Width = 390, Text = @"\\192.168.1.10\Share", BackColor = C_CARD, ForeColor = C_TEXT };
                Label lblLetter = new Label { Text = "Буква диска:", Location = new Point(16, 76), AutoSize = true };
                ComboBox cLetter = new ComboBox { Location = new Point(16, 98), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = C_CARD, ForeColor = C_TEXT };
                cLetter.Items.Add("(только UNC)");
                // Lists letters from Z: down to D:; index 0 means UNC only, and index 1 preselects
                // Z:.
                for (char d = 'Z'; d >= 'D'; d--) cLetter.Items.Add(d + ":");
                cLetter.SelectedIndex = 1;
                Label lblUser = new Label { Text = "Логин (опц.):", Location = new Point(150, 76), AutoSize = true };
                TextBox tUser = new TextBox { Location = new Point(150, 98), Width = 256, BackColor = C_CARD, ForeColor = C_TEXT };
                Label lblPass = new Label { Text = "Пароль (хранится в Windows Credential Manager):", Location = new Point(16, 134), AutoSize = true };
                TextBox tPass = new TextBox { Location = new Point(16, 156), Width = 390, UseSystemPasswordChar = true, BackColor = C_CARD, ForeColor = C_TEXT };

                Button ok = MakeBtn("Подключить и защитить", C_BLUE, 185);
                ok.Location = new Point(221, 202);
                ok.DialogResult = DialogResult.OK;
                Button cancel = MakeBtn("Отмена", Color.FromArgb(27, 38, 59), 90);
                cancel.Location = new Point(122, 202);
                cancel.DialogResult = DialogResult.Cancel;

                f.Controls.AddRange(new Control[] { lblUnc, tUnc, lblLetter, cLetter, lblUser, tUser, lblPass, tPass, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;

                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // Normalizes the path, then requires a leading \\ and at least host and share:
                    // "//srv/share/" becomes "\\srv\share" and passes, while "\\srv" is rejected.
                    string unc = tUnc.Text.Trim().Replace('/', '\\').TrimEnd('\\');
                    if (!unc.StartsWith(@"\\") || unc.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length < 2)
                    {
                        MessageBox.Show(@"Укажите корректный путь вида \\192.168.1.10\Folder", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    string letter = cLetter.SelectedIndex == 0 ? "" : cLetter.SelectedItem.ToString();
                    // A 10-hex-character Id cut from a GUID; it keys the stored credential and
                    // both per-drive dictionaries.
                    string id = Guid.NewGuid().ToString("N").Substring(0, 10);
                    // A credential is saved if either the login or the password is filled; the
                    // password is kept untrimmed.
                    bool hasCred = !string.IsNullOrWhiteSpace(tUser.Text) || !string.IsNullOrEmpty(tPass.Text);
                    if (hasCred)
                    {
                        NativeWin32.SaveCredential(id, tUser.Text.Trim(), tPass.Text);
                    }
                    // Only the username goes into the JSON config; the password is passed only to
                    // NativeWin32.SaveCredential.
                    _cfg.Drives.Add(new DriveItem { Id = id, Letter = letter, UncPath = unc, Username = tUser.Text.Trim(), HasCred = hasCred });
                    SaveConfig();
                    RefreshDrivesList();
                    // Fire-and-forget forced pass; if a pass is already running, the _checking
                    // guard makes this one return at once.
                    _ = RunWatchdogTickAsync(true);
                }
            }
        }

        /// <summary>
        /// Adds Windows mapped drives that match no configured entry by letter or UNC
        /// (case-insensitive). Imported entries get a new Id and no stored credential. Saves and
        /// logs only when something was added.
        /// </summary>
        private void ImportWindowsDrives(bool silent)
        {
            int added = 0;
            foreach (var nd in NativeWin32.ListMappedDrives())
            {
                bool exists = _cfg.Drives.Any(d => string.Equals(d.Letter, nd.Item1, StringComparison.OrdinalIgnoreCase) || string.Equals(d.UncPath, nd.Item2, StringComparison.OrdinalIgnoreCase));
                if (!exists)
                {
                    _cfg.Drives.Add(new DriveItem { Id = Guid.NewGuid().ToString("N").Substring(0, 10), Letter = nd.Item1, UncPath = nd.Item2 });
                    added++;
                }
            }
            if (added > 0)
            {
                SaveConfig();
                RefreshDrivesList();
                SetLog("Импортировано дисков Windows под защиту Keep-Alive: " + added, C_GREEN);
            }
            else if (!silent) SetLog("Новых сетевых дисков Windows для импорта не найдено.", C_MUTED);
        }

        /// <summary>
        /// Acts on the first selected row only: it deletes the credential stored under the drive's
        /// Id, removes every config entry with that Id, then saves and redraws.
        /// </summary>
        private void RemoveSelectedDrive()
        {
            if (_lvDrives.SelectedItems.Count == 0) return;
            DriveItem drv = _lvDrives.SelectedItems[0].Tag as DriveItem;
            if (drv != null)
            {
                NativeWin32.DeleteCredential(drv.Id);
                _cfg.Drives.RemoveAll(d => d.Id == drv.Id);
                SaveConfig();
                RefreshDrivesList();
                SetLog("Диск " + drv.Letter + " удалён из списка защиты.", C_MUTED);
            }
        }

        /// <summary>
        /// Opens the drive root (letter plus backslash, for example "Z:\") or the UNC path through
        /// the shell; failures go to the log instead of a dialog.
        /// </summary>
        private void OpenSelectedDrive()
        {
            if (_lvDrives.SelectedItems.Count == 0) return;
            DriveItem drv = _lvDrives.SelectedItems[0].Tag as DriveItem;
            if (drv == null) return;
            string target = !string.IsNullOrWhiteSpace(drv.Letter) ? drv.Letter + "\\" : drv.UncPath;
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception ex) { SetLog("Не удалось открыть " + target + ": " + ex.Message, C_AMBER); }
        }

        /// <summary>
        /// Rebuilds the list from config with placeholder "checking" rows, ping "—" and count 0,
        /// until the next pass replaces them with real results.
        /// </summary>
        private void RefreshDrivesList()
        {
            _lvDrives.Items.Clear();
            foreach (DriveItem drv in _cfg.Drives)
            {
                ListViewItem item = new ListViewItem("◌ Проверка");
                item.ForeColor = Color.FromArgb(6, 182, 212);
                item.SubItems.Add(string.IsNullOrWhiteSpace(drv.Letter) ? "UNC" : drv.Letter);
                item.SubItems.Add(drv.UncPath);
                item.SubItems.Add("—");
                item.SubItems.Add("0");
                item.Tag = drv;
                _lvDrives.Items.Add(item);
            }
        }

        /// <summary>
        /// Reads the saved Wi-Fi profile names in the background, decoding netsh output as code
        /// page 866. Output is read to the end before WaitForExit so a full pipe cannot stall the
        /// child. The combo is filled back on the UI thread through BeginInvoke.
        /// </summary>
        private void LoadWifiProfiles()
        {
            Task.Run(() =>
            {
                var profiles = new List<string>();
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo("netsh", "wlan show profiles")
                    { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.GetEncoding(866) };
                    using (Process p = Process.Start(psi))
                    {
                        string output = p.StandardOutput.ReadToEnd();
                        p.WaitForExit(4000);
                        foreach (string ln in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Lines without a colon, or that start with one, are skipped; "All
                            // User Profile : Home" yields "Home" because its key contains
                            // "profile". Duplicate names are added once.
                            int idx = ln.IndexOf(':');
                            if (idx > 0)
                            {
                                string key = ln.Substring(0, idx).ToLowerInvariant();
                                if (key.Contains("profile") || key.Contains("профил"))
                                {
                                    string entry = ln.Substring(idx + 1).Trim();
                                    if (!string.IsNullOrEmpty(entry) && !profiles.Contains(entry)) profiles.Add(entry);
                                }
                            }
                        }
                    }
                }
                catch { }
                this.BeginInvoke(new Action(() =>
                {
                    _cbWifi.Items.Clear();
                    foreach (string p in profiles) _cbWifi.Items.Add(p);
                    // Clearing the items can reset the text, so the preferred SSID is put back,
                    // which fires TextChanged and saves again.
                    if (!string.IsNullOrEmpty(_cfg.PreferredWifi)) _cbWifi.Text = _cfg.PreferredWifi;
                }));
            });
        }

        /// <summary>
        /// Runs a command off the UI thread with a 10 s limit, then logs success or the exit code
        /// on the UI thread via BeginInvoke.
        /// </summary>
        private void RunCmdQuick(string file, string args, string okMsg)
        {
            Task.Run(() =>
            {
                int rc = RunHidden(file, args, 10000);
                this.BeginInvoke(new Action(() => SetLog(rc == 0 ? "✓ " + okMsg : "Ошибка команды (" + rc + ")", rc == 0 ? C_GREEN : C_AMBER)));
            });
        }

        /// <summary>
        /// Blocking launcher with a hidden window and no redirected output: it returns the exit
        /// code, or -1 on timeout (after trying to kill the process) or on any launch error.
        /// Callers wrap it in Task.Run.
        /// </summary>
        private static int RunHidden(string file, string args, int timeoutMs)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(file, args) { CreateNoWindow = true, UseShellExecute = false };
                using (Process p = Process.Start(psi))
                {
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return -1; }
                    return p.ExitCode;
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// Measures reachability by connecting to SMB port 445 within timeoutMs. The time includes
        /// name resolution and is at least 1 ms, so a success never shows 0. An empty host, a
        /// timeout or a refused connection all return false.
        /// </summary>
        private static bool ProbeTcp445(string host, int timeoutMs, out long ms)
        {
            ms = -1;
            if (string.IsNullOrWhiteSpace(host)) return false;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult ar = client.BeginConnect(host, 445, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs, false)) return false;
                    client.EndConnect(ar);
                    sw.Stop();
                    ms = Math.Max(1, sw.ElapsedMilliseconds);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Proves a share answers by starting a directory listing; only the first entry is
        /// requested so the cost stays small. An empty folder still counts as alive, and any
        /// exception means not alive.
        /// </summary>
        private static bool TouchDirectory(string path)
        {
            try
            {
                using (IEnumerator<string> en = Directory.EnumerateFileSystemEntries(path).GetEnumerator())
                {
                    en.MoveNext();
                }
                return true;
            }
            catch { return false; }
        }

        private static string ExtractHost(string unc)
        {
            string[] parts = (unc ?? "").Replace('/', '\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 0 ? parts[0] : "";
        }

        /// <summary>
        /// Must run on the UI thread; background callers reach it through BeginInvoke.
        /// </summary>
        private void SetLog(string text, Color color)
        {
            _lblLog.Text = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text;
            _lblLog.ForeColor = color;
        }

        /// <summary>
        /// Assigns the new icon before disposing the old one, so the tray never holds a disposed
        /// icon and each replaced icon handle is released.
        /// </summary>
        private void UpdateTrayBadge(Color dot)
        {
            Icon old = _tray.Icon;
            _tray.Icon = AppIcons.CreateStatusIcon(dot);
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// True only when the current token is in the Administrators role, so an unelevated process
        /// under UAC gets false; any error also gives false.
        /// </summary>
        private static bool IsAdmin()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Autostart counts as enabled when the per-user Run key holds a value with the app's name.
        /// </summary>
        private static bool IsAutostartEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false))
                {
                    return key != null && key.GetValue("LANKeeperMini") != null;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the quoted executable path with --minimized, or deletes the value without
        /// throwing if it is absent. A missing Run key returns silently with no log; registry
        /// errors are logged in amber.
        /// </summary>
        private void SetAutostart(bool enable)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key == null) return;
                    if (enable)
                    {
                        key.SetValue("LANKeeperMini", "\"" + Application.ExecutablePath + "\" --minimized");
                    }
                    else
                    {
                        key.DeleteValue("LANKeeperMini", false);
                    }
                }
                SetLog(enable ? "Автозапуск с Windows включён (тихий старт в трей)." : "Автозапуск с Windows отключён.", C_GREEN);
            }
            catch (Exception ex)
            {
                SetLog("Ошибка автозапуска: " + ex.Message, C_AMBER);
            }
        }

        /// <summary>
        /// A missing file, a read error, bad JSON or a null result all fall back to a default
        /// MiniConfig, so callers never get null.
        /// </summary>
        private MiniConfig LoadConfig()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    JavaScriptSerializer jss = new JavaScriptSerializer();
                    string json = File.ReadAllText(_configPath, Encoding.UTF8);
                    return jss.Deserialize<MiniConfig>(json) ?? new MiniConfig();
                }
            }
            catch { }
            return new MiniConfig();
        }

        /// <summary>
        /// Overwrites the whole file on every change; write errors are swallowed, so the change
        /// stays in memory only until a later save succeeds.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                JavaScriptSerializer jss = new JavaScriptSerializer();
                string json = jss.Serialize(_cfg);
                File.WriteAllText(_configPath, json, Encoding.UTF8);
            }
            catch { }
        }
    }
}
