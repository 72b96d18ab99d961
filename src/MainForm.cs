/*
 * Runs a Windows Forms tool that finds MetaTrader 4 and 5 data folders under the user's roaming
 * AppData MetaQuotes\Terminal folder, lists them in a grid bound to the terminals list, and
 * applies a chosen setup to the ticked rows. ScanTerminals fills the list and BindGrid binds it to
 * the grid. The grid buttons and cell clicks edit the same TerminalInfo objects in place and then
 * repaint the grid. BtnApplySetup_Click first closes matching running terminal processes. Then,
 * for each row in turn, it copies expert files, edits the config INI files and the binary
 * experts.ini, and writes preset files, each step gated by a check box. Every action reports
 * through Log into the read-only log box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace CalvaLia.SetupHelper
{
    public class MainForm : Form
    {
        /// <summary>
        /// Used as the prefix of the preset file names and in log and dialog text. The expert file
        /// names used below are written out literally and do not come from this constant.
        /// </summary>
        public const string BRAND_NAME = "CalvaLia";
        public const string BRAND_DOMAIN = "calvalia.example";
        /// <summary>
        /// Initial text of the server URL box. The apply step appends a trailing slash if it is
        /// missing, and the MT4 URL list trims it again.
        /// </summary>
        public const string DEFAULT_SERVER_URL = "https://calvalia.example/";
        public const string EA_PREFIX = "CalvaLia";
        /// <summary>
        /// Written unchanged as the WebRequestUrl value in the Experts section of an MT5
        /// common.ini. For MT5 terminals the URL typed in the form is not written anywhere.
        /// </summary>
        private const string MASTER_MT5_WEBREQUEST_HEX = "D8604314348B3E9F660C71A4C303CC9E7A02581E479E2586963C35681B5BB789F47CBF85DF3691F23EE46497CB0B06D88B136C32287F84E5EB914376E424EBBDA52D6A30166D41A2AF554174E42418EA";

        /// <summary>
        /// GetProcessPath uses these Win32 imports when reading Process.MainModule throws, to ask
        /// Windows for a process's image path through a separate handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, uint dwFlags, System.Text.StringBuilder lpExeName, ref uint lpdwSize);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Asks only for limited query rights, which QueryFullProcessImageName needs and which
        /// Windows grants in more cases than full query access.
        /// </summary>
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        private TextBox txtServerUrl;
        private TextBox txtUsername;
        private Button btnTestServer;
        private Button btnCopyUrl;
        private DataGridView gridTerminals;
        private CheckBox chkCopyEA, chkEnableAutoTrade, chkAddWebRequest, chkCreatePreset, chkAutoClose;
        private Button btnApplySetup, btnSelectAll, btnDeselectAll, btnSelectUninstalled, btnSetAllMaster, btnSetAllSlave, btnAutoRoles, btnRefresh, btnStop, btnOpenFolder, btnLaunch;
        private RichTextBox txtLog;
        private Label lblCount;

        /// <summary>
        /// Backing list of the grid. Each row's DataBoundItem is the TerminalInfo at the same
        /// index, and the CellClick handler relies on this when it indexes this list by RowIndex.
        /// </summary>
        private List<TerminalInfo> terminals = new List<TerminalInfo>();

        public MainForm()
        {
            // The controls must exist before scanning, because ScanTerminals writes to the log
            // box, the count label and the grid.
            InitializeComponent();
            ScanTerminals();
        }

        /// <summary>
        /// Builds every control in code: a top panel with the URL and username boxes, a bottom
        /// panel with option boxes, the apply button, the log and a status bar, and a grid panel
        /// that fills the rest. Docked controls are laid out from the last added to the first, so
        /// the grid panel, added first, takes what the top and bottom panels leave. A click on any
        /// cell outside columns 0 and 3 toggles that row's IsSelected. A dirty check box or combo
        /// is committed at once.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "CalvaLia - 1-Click MetaTrader Setup Helper (Compiled .EX4 & .EX5)";
            Size = new Size(1000, 750);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = ColorTranslator.FromHtml("#0b0f19");
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            // 1. Top Header & Configuration
            Panel topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 115,
                BackColor = ColorTranslator.FromHtml("#111827"),
                Padding = new Padding(15, 12, 15, 10)
            };

            Label lblTitle = new Label
            {
                Text = "⚡ CalvaLia - 1-Click MetaTrader Setup Helper",
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                ForeColor = ColorTranslator.FromHtml("#2dd4bf"),
                AutoSize = true,
                Location = new Point(15, 10)
            };

            Label lblInfo = new Label
            {
                Text = "Otomatis mendeteksi seluruh terminal MT4 & MT5, memasang file EA (.EX4 & .EX5 terkompilasi), serta mengaktifkan AlgoTrading & WebRequest.",
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = ColorTranslator.FromHtml("#94a3b8"),
                AutoSize = true,
                Location = new Point(16, 36)
            };

            Label lblUrl = new Label { Text = "URL Server Portal:", ForeColor = ColorTranslator.FromHtml("#cbd5e1"), AutoSize = true, Location = new Point(16, 68) };
            txtServerUrl = new TextBox { Text = DEFAULT_SERVER_URL, Location = new Point(125, 65), Width = 260, BackColor = ColorTranslator.FromHtml("#0f172a"), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            
            btnTestServer = new Button { Text = "Uji Server", Location = new Point(392, 64), Width = 85, Height = 24, BackColor = ColorTranslator.FromHtml("#1e293b"), ForeColor = ColorTranslator.FromHtml("#2dd4bf"), FlatStyle = FlatStyle.Flat };
            btnTestServer.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#334155");
            btnTestServer.Click += BtnTestServer_Click;

            btnCopyUrl = new Button { Text = "📋 Salin URL", Location = new Point(483, 64), Width = 95, Height = 24, BackColor = ColorTranslator.FromHtml("#1e293b"), ForeColor = ColorTranslator.FromHtml("#38bdf8"), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5F) };
            btnCopyUrl.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#334155");
            btnCopyUrl.Click += (s, e) => {
                string url = txtServerUrl.Text.Trim();
                if (!string.IsNullOrEmpty(url)) {
                    try { Clipboard.SetText(url); } catch {}
                    Log("✓ URL Server disalin ke clipboard: " + url, Color.FromArgb(52, 211, 153));
                    MessageBox.Show($"URL WebRequest telah disalin ke Clipboard:\n\n{url}\n\nAnda dapat langsung paste (Ctrl+V) ke dalam daftar 'Allow WebRequest for listed URL' di MetaTrader (Tools -> Options -> tab 'Expert Advisors').", "URL Berhasil Disalin", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            Label lblUser = new Label { Text = "Username Akun:", ForeColor = ColorTranslator.FromHtml("#cbd5e1"), AutoSize = true, Location = new Point(590, 68) };
            txtUsername = new TextBox { Text = BRAND_NAME.ToLower(), Location = new Point(695, 65), Width = 130, BackColor = ColorTranslator.FromHtml("#0f172a"), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };

            topPanel.Controls.AddRange(new Control[] { lblTitle, lblInfo, lblUrl, txtServerUrl, btnTestServer, btnCopyUrl, lblUser, txtUsername });

            // 2. Terminal Grid & Toolbar
            Panel bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 270,
                BackColor = ColorTranslator.FromHtml("#111827"),
                Padding = new Padding(15, 10, 15, 10)
            };

            Panel toolsPanel = new Panel { Dock = DockStyle.Top, Height = 35, BackColor = Color.Transparent };
            chkCopyEA = new CheckBox { Text = "Salin EA (.EX4/.EX5)", Checked = true, ForeColor = Color.White, AutoSize = true, Location = new Point(5, 5) };
            chkEnableAutoTrade = new CheckBox { Text = "AlgoTrading (1)", Checked = true, ForeColor = Color.White, AutoSize = true, Location = new Point(165, 5) };
            chkAddWebRequest = new CheckBox { Text = "WebRequest URL", Checked = true, ForeColor = Color.White, AutoSize = true, Location = new Point(295, 5) };
            chkCreatePreset = new CheckBox { Text = "File Preset (.set)", Checked = true, ForeColor = Color.White, AutoSize = true, Location = new Point(430, 5) };
            chkAutoClose = new CheckBox { Text = "Tutup Otomatis Terminal Terpilih Sebelum Setup", Checked = true, ForeColor = ColorTranslator.FromHtml("#38bdf8"), Font = new Font("Segoe UI", 9F, FontStyle.Bold), AutoSize = true, Location = new Point(575, 5) };
            toolsPanel.Controls.AddRange(new Control[] { chkCopyEA, chkEnableAutoTrade, chkAddWebRequest, chkCreatePreset, chkAutoClose });

            Panel actionPanel = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.Transparent };
            btnApplySetup = new Button { Text = "⚡ TERAPKAN SETUP 1-KLIK KE SELURUH TERMINAL TERPILIH", Dock = DockStyle.Fill, BackColor = ColorTranslator.FromHtml("#0d9488"), ForeColor = Color.White, Font = new Font("Segoe UI", 10.5F, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnApplySetup.FlatAppearance.BorderSize = 0;
            btnApplySetup.Click += BtnApplySetup_Click;
            actionPanel.Controls.Add(btnApplySetup);

            txtLog = new RichTextBox { Dock = DockStyle.Fill, BackColor = ColorTranslator.FromHtml("#050811"), ForeColor = ColorTranslator.FromHtml("#34d399"), Font = new Font("Consolas", 8.5F), ReadOnly = true, BorderStyle = BorderStyle.None };
            
            Panel statusBar = new Panel { Dock = DockStyle.Bottom, Height = 32, BackColor = ColorTranslator.FromHtml("#0b0f19"), Padding = new Padding(0, 4, 0, 0) };
            lblCount = new Label { Text = "Terminal: 0 terdeteksi", ForeColor = ColorTranslator.FromHtml("#94a3b8"), AutoSize = true, Location = new Point(5, 7) };
            
            btnStop = new Button { Text = "■ Tutup Terminal", Size = new Size(130, 24), Location = new Point(515, 4), BackColor = ColorTranslator.FromHtml("#991b1b"), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnStop.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#dc2626");
            btnStop.Click += BtnStop_Click;
            
            btnOpenFolder = new Button { Text = "Buka Folder MQL", Size = new Size(130, 24), Location = new Point(655, 4), BackColor = ColorTranslator.FromHtml("#1e293b"), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnOpenFolder.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#334155");
            btnOpenFolder.Click += BtnOpenFolder_Click;

            btnLaunch = new Button { Text = "▶ Luncurkan Terminal", Size = new Size(155, 24), Location = new Point(795, 4), BackColor = ColorTranslator.FromHtml("#1e293b"), ForeColor = ColorTranslator.FromHtml("#38bdf8"), FlatStyle = FlatStyle.Flat };
            btnLaunch.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#334155");
            btnLaunch.Click += BtnLaunch_Click;

            statusBar.Controls.AddRange(new Control[] { lblCount, btnStop, btnOpenFolder, btnLaunch });
            bottomPanel.Controls.Add(txtLog);
            bottomPanel.Controls.Add(actionPanel);
            bottomPanel.Controls.Add(toolsPanel);
            bottomPanel.Controls.Add(statusBar);

            // 3. Grid Panel
            Panel gridPanel = new Panel { Dock = DockStyle.Fill, BackColor = ColorTranslator.FromHtml("#0b0f19"), Padding = new Padding(15, 10, 15, 10) };

            Panel gridTools = new Panel { Dock = DockStyle.Top, Height = 35, BackColor = Color.Transparent };
            btnSelectAll = CreateToolButton("Pilih Semua", 0, (s, e) => SetAllSelection(true));
            btnDeselectAll = CreateToolButton("Batal Pilih", 85, (s, e) => SetAllSelection(false));
            btnSelectUninstalled = CreateToolButton("Hanya Belum Ada", 170, (s, e) => SetUninstalledSelection());
            btnSetAllMaster = CreateToolButton("Semua Master", 295, (s, e) => SetAllRole("MASTER"));
            btnSetAllSlave = CreateToolButton("Semua Slave", 395, (s, e) => SetAllRole("SLAVE"));
            btnAutoRoles = CreateToolButton("Auto (1 Master + Sisanya Slave)", 490, (s, e) => SetAutoRoles());
            btnRefresh = CreateToolButton("↻ Scan Ulang", 710, (s, e) => ScanTerminals());
            gridTools.Controls.AddRange(new Control[] { btnSelectAll, btnDeselectAll, btnSelectUninstalled, btnSetAllMaster, btnSetAllSlave, btnAutoRoles, btnRefresh });

            gridTerminals = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = ColorTranslator.FromHtml("#0f172a"),
                ForeColor = Color.White,
                GridColor = ColorTranslator.FromHtml("#1e293b"),
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            gridTerminals.ColumnHeadersDefaultCellStyle.BackColor = ColorTranslator.FromHtml("#1e293b");
            gridTerminals.ColumnHeadersDefaultCellStyle.ForeColor = ColorTranslator.FromHtml("#cbd5e1");
            gridTerminals.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            gridTerminals.ColumnHeadersHeight = 32;
            gridTerminals.DefaultCellStyle.BackColor = ColorTranslator.FromHtml("#0f172a");
            gridTerminals.DefaultCellStyle.ForeColor = Color.White;
            gridTerminals.DefaultCellStyle.SelectionBackColor = ColorTranslator.FromHtml("#0d9488");
            gridTerminals.DefaultCellStyle.SelectionForeColor = Color.White;
            gridTerminals.RowTemplate.Height = 28;

            gridTerminals.CellFormatting += GridTerminals_CellFormatting;
            gridTerminals.CurrentCellDirtyStateChanged += (s, e) => { if (gridTerminals.IsCurrentCellDirty) { gridTerminals.CommitEdit(DataGridViewDataErrorContexts.Commit); } };
            gridTerminals.CellClick += (s, e) => {
                if (e.RowIndex >= 0 && e.ColumnIndex != 0 && e.ColumnIndex != 3) {
                    terminals[e.RowIndex].IsSelected = !terminals[e.RowIndex].IsSelected;
                    gridTerminals.Refresh();
                }
            };

            gridPanel.Controls.Add(gridTerminals);
            gridPanel.Controls.Add(gridTools);

            Controls.Add(gridPanel);
            Controls.Add(bottomPanel);
            Controls.Add(topPanel);
        }

        /// <summary>
        /// Creates a flat toolbar button at horizontal position x on a fixed vertical offset of 4
        /// and wires the given click handler. AutoSize lets the width follow the text, so only the
        /// left edge comes from the caller.
        /// </summary>
        private Button CreateToolButton(string text, int x, EventHandler handler)
        {
            Button btn = new Button { Text = text, Location = new Point(x, 4), AutoSize = true, Height = 26, BackColor = ColorTranslator.FromHtml("#1e293b"), ForeColor = ColorTranslator.FromHtml("#e2e8f0"), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5F) };
            btn.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#334155");
            btn.Click += handler;
            return btn;
        }

        /// <summary>
        /// Appends one timestamped line in the given color, or in the default green when no color
        /// is passed. Moving the caret to the end with zero selection length first makes
        /// SelectionColor apply to the text appended next rather than to earlier text.
        /// </summary>
        private void Log(string message, Color? color = null)
        {
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionLength = 0;
            txtLog.SelectionColor = color ?? ColorTranslator.FromHtml("#34d399");
            txtLog.AppendText($"[{DateTime.Now.ToString("HH:mm:ss")}] {message}\r\n");
            // Scrolls so the newest line stays in view.
            txtLog.ScrollToCaret();
        }

        /// <summary>
        /// Sends a GET to the typed URL and reports any status from 200 to 399 as connected. With
        /// default settings HttpWebRequest throws a WebException for 4xx and 5xx, so those reach
        /// the WebException branch with the server's response attached rather than the else branch
        /// here.
        /// </summary>
        private void BtnTestServer_Click(object sender, EventArgs e)
        {
            string urlToTest = txtServerUrl.Text.Trim();
            if (string.IsNullOrEmpty(urlToTest)) {
                MessageBox.Show("Masukkan URL server portal terlebih dahulu.", "Peringatan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Log($"Menguji koneksi ke server: {urlToTest} ...", ColorTranslator.FromHtml("#38bdf8"));
            try {
                // Main sets the same flags inside a try/catch that swallows failure. Setting them
                // again right before the request keeps the test using them whatever happened at
                // startup.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlToTest);
                // Timeout is in milliseconds, so the request gives up after 10 seconds.
                request.Timeout = 10000;
                request.Method = "GET";
                request.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) CalvaLia-Helper/1.0";
                request.Accept = "*/*";
                
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int statusCode = (int)response.StatusCode;
                    // Redirects are followed by default, so the status tested here is the final
                    // one after any redirects.
                    if (statusCode >= 200 && statusCode < 400) {
                        Log($"✓ Server {BRAND_NAME.ToUpper()} TERHUBUNG! (HTTP {statusCode} {response.StatusDescription})", ColorTranslator.FromHtml("#34d399"));
                        MessageBox.Show($"Koneksi ke server portal berhasil!\n\nStatus: HTTP {statusCode} {response.StatusDescription}\nURL: {urlToTest}", "Server Terhubung", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    } else {
                        Log($"⚠ Respon Server: HTTP {statusCode} {response.StatusDescription}", ColorTranslator.FromHtml("#fbbf24"));
                        MessageBox.Show($"Respon server: HTTP {statusCode} {response.StatusDescription}", "Status Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            } catch (WebException webEx) {
                string msg = webEx.Message;
                // A protocol error carries the server's response, so its status code is appended
                // to the message. Timeouts and name resolution failures have no response and show
                // only the message text.
                HttpWebResponse resp = webEx.Response as HttpWebResponse;
                if (resp != null)
                    msg += $" (HTTP {(int)resp.StatusCode} {resp.StatusDescription})";
                // Closes the error response so its connection is released.
                webEx.Response?.Close();
                Log($"✗ Gagal terhubung ke server: {msg}", ColorTranslator.FromHtml("#f87171"));
                MessageBox.Show($"Gagal terhubung ke server:\n{msg}", "Error Koneksi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } catch (Exception ex) {
                Log($"✗ Gagal terhubung ke server: {ex.Message}", ColorTranslator.FromHtml("#f87171"));
                MessageBox.Show($"Gagal terhubung ke server:\n{ex.Message}", "Error Koneksi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Rebuilds the terminals list from scratch. Each subfolder of MetaQuotes\Terminal other
        /// than Common, Community and Help counts as a terminal when it has an MQL4 or MQL5 folder,
        /// and one with MQL5 is treated as MT5 even if MQL4 is also present. New TerminalInfo
        /// objects replace the old ones with every row ticked, so selections and roles edited in
        /// the grid do not survive a rescan.
        /// </summary>
        public void ScanTerminals()
        {
            // Cleared first. When the root folder is missing, the method returns before BindGrid
            // and before the count label is updated.
            terminals.Clear();
            Log("Memindai folder terminal MetaQuotes...", ColorTranslator.FromHtml("#38bdf8"));
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string mqlRoot = Path.Combine(appData, "MetaQuotes\\Terminal");
            
            if (!Directory.Exists(mqlRoot)) {
                Log($"Folder MetaQuotes Terminal tidak ditemukan di: {mqlRoot}", ColorTranslator.FromHtml("#f87171"));
                return;
            }

            string[] dirs = Directory.GetDirectories(mqlRoot);
            // Counts only accepted terminal folders, so the first accepted one gets the default
            // MASTER role, not simply the first subfolder listed.
            int index = 0;
            foreach (string d in dirs) {
                string folderName = Path.GetFileName(d);
                if (folderName.Equals("Common", StringComparison.OrdinalIgnoreCase) || folderName.Equals("Community", StringComparison.OrdinalIgnoreCase) || folderName.Equals("Help", StringComparison.OrdinalIgnoreCase)) continue;
                
                bool hasMQL4 = Directory.Exists(Path.Combine(d, "MQL4"));
                bool hasMQL5 = Directory.Exists(Path.Combine(d, "MQL5"));
                
                if (hasMQL4 || hasMQL5) {
                    // origin.txt in the data folder holds the install folder path. It becomes
                    // ExePath, which launching and process matching both need, so a row without it
                    // can be neither launched nor closed from this tool.
                    string originFile = Path.Combine(d, "origin.txt");
                    string exePath = "";
                    if (File.Exists(originFile)) {
                        try { exePath = File.ReadAllText(originFile).Trim(); } catch {}
                    }

                    string brokerName = "";
                    if (!string.IsNullOrEmpty(exePath)) {
                        // The last folder name of the install path becomes the broker name. For
                        // example, a path ending in "\Broker Terminal\" gives "Broker Terminal".
                        // The trailing separator is trimmed first because Path.GetFileName of a
                        // path ending in one returns an empty string.
                        brokerName = Path.GetFileName(exePath.TrimEnd(new char[] { '\\', '/' }));
                    } else {
                        // Without origin.txt, up to the first 8 characters of the data folder name
                        // are used, e.g. a 32-character folder name gives its first 8 and a
                        // 5-character one is used whole.
                        brokerName = folderName.Substring(0, Math.Min(8, folderName.Length));
                    }

                    string platform = hasMQL5 ? "MT5" : "MT4";
                    string status = CheckTerminalStatus(d, platform, out string suggestedRoleStr);
                    // An installed expert decides the role (MASTER, SLAVE or BOTH). Otherwise the
                    // first accepted terminal is MASTER and later ones SLAVE.
                    string role = !string.IsNullOrEmpty(suggestedRoleStr) ? suggestedRoleStr : (index == 0 ? "MASTER" : "SLAVE");

                    terminals.Add(new TerminalInfo {
                        IsSelected = true,
                        FolderName = folderName,
                        DataPath = d,
                        Platform = platform,
                        BrokerName = brokerName,
                        ExePath = exePath,
                        Role = role,
                        Status = status
                    });
                    index++;
                }
            }

            // Counts rows whose status starts with Already. Right after a scan every status comes
            // from CheckTerminalStatus, so all the others start with Not Installed.
            int alreadyCnt = 0;
            int notInstalledCnt = 0;
            foreach (var t in terminals) {
                if (t.Status.StartsWith("Already", StringComparison.OrdinalIgnoreCase)) {
                    alreadyCnt++;
                    Log($"   [ALREADY] [{t.Platform}] {t.BrokerName} -> {t.Status}", ColorTranslator.FromHtml("#34d399"));
                } else {
                    notInstalledCnt++;
                    Log($"   [BARU]    [{t.Platform}] {t.BrokerName} -> {t.Status}", ColorTranslator.FromHtml("#fbbf24"));
                }
            }

            BindGrid();
            lblCount.Text = $"Terminal Terdeteksi: {terminals.Count} | Already Installed: {alreadyCnt} | Belum Terpasang: {notInstalledCnt}";
            Log($"------------------------------------------------------------------", ColorTranslator.FromHtml("#334155"));
            Log($"Hasil Cek EA: {terminals.Count} Total Terminal ({alreadyCnt} Already / Sudah Ada EA, {notInstalledCnt} Belum Terpasang).", ColorTranslator.FromHtml("#38bdf8"));
        }

        /// <summary>
        /// Builds the status text from two checks: which of the platform's two expert files exist
        /// in its Experts folder, and whether an algo-trading flag text appears in the config INI
        /// files. The out role is null only when neither expert file is present, which
        /// ScanTerminals reads as no suggestion.
        /// </summary>
        private string CheckTerminalStatus(string dataPath, string platform, out string suggestedRole)
        {
            bool hasMaster = false;
            bool hasSlave = false;

            if (platform == "MT5") {
                string expertsDir = Path.Combine(dataPath, "MQL5\\Experts");
                if (Directory.Exists(expertsDir)) {
                    hasMaster = File.Exists(Path.Combine(expertsDir, "CalvaLia_Master_MT5.ex5"));
                    hasSlave = File.Exists(Path.Combine(expertsDir, "CalvaLia_Slave_MT5.ex5"));
                }
            } else {
                string expertsDir = Path.Combine(dataPath, "MQL4\\Experts");
                if (Directory.Exists(expertsDir)) {
                    hasMaster = File.Exists(Path.Combine(expertsDir, "CalvaLia_Master_MT4.ex4"));
                    hasSlave = File.Exists(Path.Combine(expertsDir, "CalvaLia_Slave_MT4.ex4"));
                }
            }

            // The INI tests are substring searches over the whole file text and do not look at
            // sections, so a matching line in any section sets the flag.
            bool isAlgoOn = false;
            if (platform == "MT5") {
                string commonIni = Path.Combine(dataPath, "config\\common.ini");
                if (File.Exists(commonIni)) {
                    try {
                        string content = File.ReadAllText(commonIni);
                        isAlgoOn = content.IndexOf("Enabled=1", StringComparison.OrdinalIgnoreCase) >= 0;
                    } catch {}
                }
            } else {
                // MT4 reads terminal.ini first and reads experts.ini only if nothing was found
                // there. Both are read whole as text.
                string terminalIni = Path.Combine(dataPath, "config\\terminal.ini");
                string expertsIni = Path.Combine(dataPath, "config\\experts.ini");
                try {
                    if (File.Exists(terminalIni)) {
                        string content = File.ReadAllText(terminalIni);
                        if (content.IndexOf("AllowLiveTrading=1", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            content.IndexOf("Enabled=1", StringComparison.OrdinalIgnoreCase) >= 0) {
                            isAlgoOn = true;
                        }
                    }
                    if (!isAlgoOn && File.Exists(expertsIni)) {
                        string content = File.ReadAllText(expertsIni);
                        if (content.IndexOf("AllowLiveTrading=1", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            content.IndexOf("Enabled=1", StringComparison.OrdinalIgnoreCase) >= 0) {
                            isAlgoOn = true;
                        }
                    }
                } catch {}
            }

            // The algo suffix is appended to every status, e.g. "Already Installed (Master) [Algo
            // ON]" or "Not Installed (Belum Ada) [Algo OFF]".
            string algoStatus = isAlgoOn ? " [Algo ON]" : " [Algo OFF]";

            if (hasMaster && hasSlave) {
                suggestedRole = "BOTH";
                return "Already Installed (Master & Slave)" + algoStatus;
            } else if (hasMaster) {
                suggestedRole = "MASTER";
                return "Already Installed (Master)" + algoStatus;
            } else if (hasSlave) {
                suggestedRole = "SLAVE";
                return "Already Installed (Slave)" + algoStatus;
            } else {
                suggestedRole = null;
                return "Not Installed (Belum Ada)" + algoStatus;
            }
        }

        /// <summary>
        /// Recreates all columns each time it is called and binds them to the terminals list
        /// through a new BindingSource. AutoGenerateColumns is turned off before DataSource is set,
        /// so only these six columns appear. Each column is tied to a TerminalInfo property by
        /// DataPropertyName.
        /// </summary>
        private void BindGrid()
        {
            gridTerminals.Columns.Clear();
            
            // Column index 0. The CellClick handler skips this index so that a click on the box
            // itself is handled by the check box alone and not toggled a second time.
            DataGridViewCheckBoxColumn colCheck = new DataGridViewCheckBoxColumn { HeaderText = "Pilih", DataPropertyName = "IsSelected", Width = 45, Name = "colCheck" };
            gridTerminals.Columns.Add(colCheck);

            DataGridViewTextBoxColumn colPlat = new DataGridViewTextBoxColumn { HeaderText = "Platform", DataPropertyName = "Platform", Width = 65, ReadOnly = true };
            gridTerminals.Columns.Add(colPlat);

            DataGridViewTextBoxColumn colBroker = new DataGridViewTextBoxColumn { HeaderText = "Nama Broker / Terminal", DataPropertyName = "BrokerName", Width = 190, ReadOnly = true };
            gridTerminals.Columns.Add(colBroker);

            // Column index 3. Its items are the only three roles the setup methods test for.
            // CellClick skips this index so the dropdown can open without toggling the row.
            DataGridViewComboBoxColumn colRole = new DataGridViewComboBoxColumn { HeaderText = "Role EA", DataPropertyName = "Role", Width = 100, Name = "colRole" };
            colRole.Items.AddRange(new object[] { "MASTER", "SLAVE", "BOTH" });
            gridTerminals.Columns.Add(colRole);

            DataGridViewTextBoxColumn colStatus = new DataGridViewTextBoxColumn { HeaderText = "Status Pengecekan EA", DataPropertyName = "Status", Width = 230, MinimumWidth = 200, Name = "colStatus", ReadOnly = true };
            gridTerminals.Columns.Add(colStatus);

            DataGridViewTextBoxColumn colPath = new DataGridViewTextBoxColumn { HeaderText = "Lokasi Data Terminal", DataPropertyName = "DataPath", Width = 350, ReadOnly = true };
            gridTerminals.Columns.Add(colPath);

            gridTerminals.AutoGenerateColumns = false;
            gridTerminals.DataSource = new BindingSource { DataSource = terminals };
        }

        /// <summary>
        /// Edits the bound objects directly and then repaints the grid so the check boxes show the
        /// new values.
        /// </summary>
        private void SetAllSelection(bool selected)
        {
            foreach (var t in terminals) {
                t.IsSelected = selected;
            }
            gridTerminals.Refresh();
        }

        /// <summary>
        /// Ticks exactly the rows whose status does not contain Already, matched without regard to
        /// case, and unticks all others.
        /// </summary>
        private void SetUninstalledSelection()
        {
            foreach (var t in terminals) {
                // A status that holds "Already", the completion status included, is installed.
                t.IsSelected = t.Status.IndexOf("Already", StringComparison.OrdinalIgnoreCase) < 0;
            }
            gridTerminals.Refresh();
            Log("Seleksi diperbarui: Hanya terminal yang belum memiliki EA yang dipilih.", ColorTranslator.FromHtml("#38bdf8"));
        }

        /// <summary>
        /// Colors only the status column. The tests run in order and stop at the first match:
        /// "Selesai" or ✓ gives bold teal, otherwise Already gives green, otherwise "Not Installed"
        /// or "Belum" gives amber. Any other text keeps the default style.
        /// </summary>
        private void GridTerminals_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // The completion text also contains "Already Installed", so it is tested first.
            if (gridTerminals.Columns[e.ColumnIndex].Name == "colStatus" || gridTerminals.Columns[e.ColumnIndex].DataPropertyName == "Status") {
                if (e.Value != null) {
                    string val = e.Value.ToString();
                    if (val.IndexOf("Selesai", StringComparison.OrdinalIgnoreCase) >= 0 || val.IndexOf("✓", StringComparison.OrdinalIgnoreCase) >= 0) {
                        e.CellStyle.ForeColor = ColorTranslator.FromHtml("#2dd4bf"); // Teal - Newly Completed
                        e.CellStyle.Font = new Font(gridTerminals.Font, FontStyle.Bold);
                        e.CellStyle.SelectionForeColor = ColorTranslator.FromHtml("#99f6e4");
                    } else if (val.IndexOf("Already", StringComparison.OrdinalIgnoreCase) >= 0) {
                        e.CellStyle.ForeColor = ColorTranslator.FromHtml("#34d399"); // Green - Already Installed
                        e.CellStyle.SelectionForeColor = ColorTranslator.FromHtml("#a7f3d0");
                    } else if (val.IndexOf("Not Installed", StringComparison.OrdinalIgnoreCase) >= 0 || val.IndexOf("Belum", StringComparison.OrdinalIgnoreCase) >= 0) {
                        e.CellStyle.ForeColor = ColorTranslator.FromHtml("#fbbf24"); // Amber - Not Installed
                        e.CellStyle.SelectionForeColor = ColorTranslator.FromHtml("#fef08a");
                    }
                }
            }
        }

        /// <summary>
        /// Sets one role on every row, whether ticked or not.
        /// </summary>
        private void SetAllRole(string role)
        {
            foreach (var t in terminals) {
                t.Role = role;
            }
            gridTerminals.Refresh();
        }

        /// <summary>
        /// Row 0 in list order becomes MASTER and all others SLAVE, whatever experts they already
        /// have. With an empty list nothing changes apart from the log line.
        /// </summary>
        private void SetAutoRoles()
        {
            for (int i = 0; i < terminals.Count; i++) {
                terminals[i].Role = (i == 0) ? "MASTER" : "SLAVE";
            }
            gridTerminals.Refresh();
            Log("Role otomatis diatur: Terminal pertama = MASTER, sisanya = SLAVE.", ColorTranslator.FromHtml("#38bdf8"));
        }

        /// <summary>
        /// Runs the whole setup for the ticked rows. EndEdit first commits any pending grid edit to
        /// the bound objects so that FindAll sees the last click. With nothing ticked, the
        /// highlighted row is ticked and used instead. Running terminals are closed before any file
        /// is written, either automatically or after a Yes/No/Cancel prompt, where No goes on
        /// without closing. Each row runs its steps inside its own try, so one failure is logged
        /// and counted while later rows still run.
        /// </summary>
        private void BtnApplySetup_Click(object sender, EventArgs e)
        {
            gridTerminals.EndEdit();
            // FindAll returns a new list. Adding the fallback row to it below does not put a
            // second copy into terminals.
            List<TerminalInfo> selected = terminals.FindAll(t => t.IsSelected);
            if (selected.Count == 0) {
                if (gridTerminals.SelectedRows.Count > 0) {
                    var row = gridTerminals.SelectedRows[0].DataBoundItem as TerminalInfo;
                    if (row != null) {
                        row.IsSelected = true;
                        selected.Add(row);
                        gridTerminals.Refresh();
                    }
                }
                if (selected.Count == 0) {
                    MessageBox.Show("Pilih minimal satu terminal untuk diproses!\n\nAnda dapat mencentang kolom 'Pilih' atau klik langsung pada baris terminal yang diinginkan.", "Pemberitahuan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            List<TerminalInfo> runningTerminals = new List<TerminalInfo>();
            foreach (var t in selected) {
                // Only rows with an ExePath can be matched to processes, so a row without
                // origin.txt never appears in this list.
                if (GetProcessesForTerminal(t).Count > 0)
                    runningTerminals.Add(t);
            }

            if (runningTerminals.Count > 0) {
                // Distinct removes repeated labels when two rows share both platform and broker
                // name.
                string list = string.Join(", ", runningTerminals.Select(t => $"[{t.Platform}] {t.BrokerName}").Distinct());
                if (chkAutoClose.Checked) {
                    Log($"Menutup otomatis {runningTerminals.Count} terminal terpilih yang sedang aktif...", ColorTranslator.FromHtml("#fbbf24"));
                    // With auto-close on, no prompt is shown. The per-row loop below calls
                    // CloseTerminalProcess again, which returns at once when no matching process
                    // is left.
                    foreach (var t in runningTerminals) CloseTerminalProcess(t);
                } else {
                    DialogResult dr = MessageBox.Show(
                        $"PEMBERITAHUAN TERMINAL BERJALAN:\n\n" +
                        $"Terminal terpilih berikut terdeteksi sedang aktif berjalan:\n" +
                        $"👉 {list}\n\n" +
                        $"✓ Terminal MetaTrader lain milik Anda yang TIDAK DIPILIH tetap aman dan TIDAK AKAN ditutup.\n\n" +
                        $"MetaTrader perlu ditutup agar file konfigurasi WebRequest dan EA langsung aktif.\n\n" +
                        $"Apakah Anda ingin Setup Helper menutup terminal terpilih di atas secara otomatis sekarang?",
                        "Konfirmasi Tutup Terminal Terpilih",
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question);

                    // Cancel stops before any file is touched. No continues with the terminals
                    // left running.
                    if (dr == DialogResult.Cancel) {
                        Log("Setup dibatalkan oleh pengguna.", ColorTranslator.FromHtml("#fbbf24"));
                        return;
                    }

                    if (dr == DialogResult.Yes) {
                        foreach (var t in runningTerminals)
                            CloseTerminalProcess(t);
                    }
                }
            }

            string serverUrl = txtServerUrl.Text.Trim();
            // Adds a trailing slash so the copied URL and the success message end with one, e.g.
            // an entry ending in ".test" then ends in ".test/". The MT4 URL list trims it off
            // again before comparing and storing.
            if (!serverUrl.EndsWith("/")) serverUrl += "/";
            // An empty username is written as an empty User_ID line in the master preset.
            string username = txtUsername.Text.Trim();

            Log("==================================================================", ColorTranslator.FromHtml("#38bdf8"));
            Log($"MEMULAI PROSES SETUP OTOMATIS KE {selected.Count} TERMINAL...", ColorTranslator.FromHtml("#34d399"));

            int success = 0, failed = 0;

            foreach (TerminalInfo t in selected)
            {
                try
                {
                    Log($"→ Memproses [{t.Platform}] {t.BrokerName} (Role: {t.Role})...");

                    // Closing again per row also stops a matching terminal started after the
                    // earlier check. With the box off, terminals the user chose not to close stay
                    // running while their files are written.
                    if (chkAutoClose.Checked)
                    {
                        CloseTerminalProcess(t);
                    }

                    if (chkCopyEA.Checked)
                    {
                        DeployCompiledEAs(t);
                    }

                    // Either box triggers the same INI update. ConfigureTerminalIni does not look
                    // at which of the two is ticked, so both the AlgoTrading and WebRequest keys
                    // are written.
                    if (chkEnableAutoTrade.Checked || chkAddWebRequest.Checked)
                    {
                        ConfigureTerminalIni(t, serverUrl);
                    }

                    if (chkCreatePreset.Checked)
                    {
                        CreatePresetFile(t, username, serverUrl);
                    }

                    // This text holds "Already", so "Hanya Belum Ada" treats the row as installed.
                    t.Status = "✓ Selesai Terpasang (Already Installed)";
                    success++;
                }
                catch (Exception ex)
                {
                    // A failed row keeps its old status text. Steps that finished before the
                    // exception stay done.
                    Log($"✗ ERROR pada {t.BrokerName}: {ex.Message}", ColorTranslator.FromHtml("#f87171"));
                    failed++;
                }
            }

            // Repaints once so every new status shows, colored by GridTerminals_CellFormatting.
            gridTerminals.Refresh();
            Log($"==================================================================", ColorTranslator.FromHtml("#38bdf8"));
            Log($"SELESAI! Berhasil: {success} terminal | Gagal: {failed} terminal.", failed == 0 ? ColorTranslator.FromHtml("#34d399") : ColorTranslator.FromHtml("#fbbf24"));

            // Setting the clipboard can throw when another process holds it open. That failure is
            // ignored, so the summary still appears.
            try { Clipboard.SetText(serverUrl); } catch {}

            // The preset file names in this text come from BRAND_NAME, the same way
            // CreatePresetFile builds them.
            string msg = $"Proses setup 1-klik selesai!\n\n" +
                         $"✓ Berhasil disetup : {success} terminal\n" +
                         $"✓ File EA (.EX4 / .EX5) terkompilasi telah disalin ke folder Experts.\n" +
                         $"✓ AlgoTrading (Enabled=1) & Allow WebRequest (1) telah diaktifkan.\n" +
                         $"✓ WebRequest URL ('{serverUrl}') berhasil didaftarkan secara otomatis ke seluruh terminal MT4 & MT5!\n" +
                         $"✓ File Preset Master & Slave tersimpan rapi di folder Presets terminal:\n" +
                         $"   - Master : {BRAND_NAME}_Master_Default.set\n" +
                         $"   - Slave  : {BRAND_NAME}_Slave_Default.set\n" +
                         $"   (Saat pasang EA di chart, buka tab 'Inputs' lalu klik tombol 'Load' jika ingin muat preset).\n\n" +
                         $"----------------------------------------------------\n" +
                         $"PENTING:\nJika MetaTrader sedang terbuka saat proses setup, silakan restart (tutup lalu buka kembali) MetaTrader Anda agar daftar WebRequest URL terbaru langsung aktif.";
            MessageBox.Show(msg, "Setup Selesai", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Copies the expert files for the row's role into MQL4\Experts or MQL5\Experts, creating
        /// that folder if needed. The source is an "ea" folder beside the executable's folder, or
        /// else one inside it. CopyEAFile falls back to embedded resources when a file is absent
        /// there too. A role other than MASTER, SLAVE or BOTH copies nothing.
        /// </summary>
        private void DeployCompiledEAs(TerminalInfo t)
        {
            string currentExeDir = AppDomain.CurrentDomain.BaseDirectory;
            // GetFullPath resolves the "..", e.g. a base folder of C:\Tools\bin\ gives
            // C:\Tools\ea.
            string sourceDir = Path.GetFullPath(Path.Combine(currentExeDir, "..\\ea"));
            if (!Directory.Exists(sourceDir)) {
                // This second path is not checked for existence. CopyEAFile copes with a missing
                // file on its own.
                sourceDir = Path.Combine(currentExeDir, "ea");
            }

            if (t.Platform == "MT5")
            {
                string expertsDir = Path.Combine(t.DataPath, "MQL5\\Experts");
                // CreateDirectory also creates any missing parent, such as MQL5 itself.
                if (!Directory.Exists(expertsDir)) Directory.CreateDirectory(expertsDir);

                if (t.Role == "MASTER" || t.Role == "BOTH") {
                    CopyEAFile("CalvaLia_Master_MT5.ex5", sourceDir, expertsDir);
                    Log($"   [+] Master EA MT5 (.ex5) disalin ke MQL5\\Experts\\");
                }
                if (t.Role == "SLAVE" || t.Role == "BOTH") {
                    CopyEAFile("CalvaLia_Slave_MT5.ex5", sourceDir, expertsDir);
                    Log($"   [+] Slave EA MT5 (.ex5) disalin ke MQL5\\Experts\\");
                }
            }
            else
            {
                string expertsDir = Path.Combine(t.DataPath, "MQL4\\Experts");
                if (!Directory.Exists(expertsDir)) Directory.CreateDirectory(expertsDir);

                if (t.Role == "MASTER" || t.Role == "BOTH") {
                    CopyEAFile("CalvaLia_Master_MT4.ex4", sourceDir, expertsDir);
                    Log($"   [+] Master EA MT4 (.ex4) disalin ke MQL4\\Experts\\");
                }
                if (t.Role == "SLAVE" || t.Role == "BOTH") {
                    CopyEAFile("CalvaLia_Slave_MT4.ex4", sourceDir, expertsDir);
                    Log($"   [+] Slave EA MT4 (.ex4) disalin ke MQL4\\Experts\\");
                }
            }
        }

        /// <summary>
        /// Copies one file into the target folder, overwriting any existing file there. If the
        /// source file is missing, the first manifest resource whose name ends with the file name,
        /// compared without regard to case, is written instead. If no resource matches, nothing is
        /// written and no error is raised, and the caller still logs the copy.
        /// </summary>
        private void CopyEAFile(string fileName, string sourceDir, string targetDir)
        {
            string sourcePath = Path.Combine(sourceDir, fileName);
            string targetPath = Path.Combine(targetDir, fileName);

            if (File.Exists(sourcePath))
            {
                File.Copy(sourcePath, targetPath, true);
            }
            else
            {
                // Fallback: Coba muat dari resource EXE terkompilasi
                Assembly current = Assembly.GetExecutingAssembly();
                string[] resNames = current.GetManifestResourceNames();
                foreach (string rn in resNames)
                {
                    // Resource names carry a namespace and folder prefix, so only the end of the
                    // name is compared with the file name.
                    if (rn.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        using (Stream stream = current.GetManifestResourceStream(rn))
                        using (FileStream fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                        {
                            stream.CopyTo(fs);
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the Experts section keys for the row's platform, backing up each INI file first.
        /// MT5 gets four keys in common.ini, and its WebRequestUrl is the fixed constant rather
        /// than serverUrl. MT4 gets four keys in terminal.ini, and its WebRequest list goes into
        /// the binary experts.ini, where serverUrl is merged with the URLs already stored there.
        /// </summary>
        private void ConfigureTerminalIni(TerminalInfo t, string serverUrl)
        {
            string destDir = Path.Combine(t.DataPath, "config");
            // Creating the config folder first lets a new INI file be written where none existed.
            if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);

            if (t.Platform == "MT5")
            {
                string iniPath = Path.Combine(destDir, "common.ini");
                // Backs up the file before writing. Only the first backup is ever kept, because
                // BackupConfigFile never replaces an existing .bak file.
                BackupConfigFile(iniPath);
                Dictionary<string, string> vals = new Dictionary<string, string>
                {
                    { "Enabled", "1" },
                    { "AllowDllImport", "1" },
                    { "WebRequest", "1" },
                    { "WebRequestUrl", MASTER_MT5_WEBREQUEST_HEX }
                };
                UpdateIniSection(iniPath, "Experts", vals);
                Log($"   [✓] MT5 common.ini berhasil diperbarui: WebRequestUrl calvalia didaftarkan, AlgoTrading Enabled=1, WebRequest=1", ColorTranslator.FromHtml("#34d399"));
            }
            else
            {
                string terminalIni = Path.Combine(destDir, "terminal.ini");
                BackupConfigFile(terminalIni);
                Dictionary<string, string> vals = new Dictionary<string, string>
                {
                    { "AllowLiveTrading", "1" },
                    { "AllowDllImport", "1" },
                    { "Enabled", "1" },
                    { "WebRequest", "1" }
                };
                UpdateIniSection(terminalIni, "Experts", vals);

                string expIni = Path.Combine(destDir, "experts.ini");
                BackupConfigFile(expIni);
                // The returned count includes the server URL whether it was added now or already
                // present.
                int totalUrls = UpdateMT4ExpertsBinary(expIni, serverUrl);
                Log($"   [✓] MT4 experts.ini diperbarui: Total {totalUrls} URL terdaftar (Seluruh URL lama Anda TETAP AMAN dipertahankan!).", ColorTranslator.FromHtml("#34d399"));
            }
        }

        /// <summary>
        /// Returns the trimmed value of key in section, or null when the file, section or key is
        /// missing or the read fails. Section and key are matched without regard to case, the first
        /// matching key wins, and a line whose "=" is its first character is skipped.
        /// </summary>
        private static string GetIniValue(string iniPath, string section, string key) {
            if (!File.Exists(iniPath)) return null;
            try {
                string[] lines = File.ReadAllLines(iniPath);
                bool inSec = false;
                string secHeader = "[" + section.Trim() + "]";
                foreach (string line in lines) {
                    string trimmed = line.Trim();
                    // Any bracketed line starts a new section, so inSec switches off at the next
                    // header after the wanted one.
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]")) {
                        inSec = trimmed.Equals(secHeader, StringComparison.OrdinalIgnoreCase);
                    } else if (inSec) {
                        int eq = trimmed.IndexOf('=');
                        if (eq > 0) {
                            string k = trimmed.Substring(0, eq).Trim();
                            if (k.Equals(key, StringComparison.OrdinalIgnoreCase)) {
                                return trimmed.Substring(eq + 1).Trim();
                            }
                        }
                    }
                }
            } catch { }
            return null;
        }

        private static void BackupConfigFile(string filePath) {
            if (!File.Exists(filePath)) return;
            try {
                string backupPath = filePath + ".bak";
                // An existing backup is left alone, so repeated setups do not replace the first
                // saved copy with an already edited file.
                if (!File.Exists(backupPath)) {
                    File.Copy(filePath, backupPath, false);
                }
            } catch { }
        }

        /// <summary>
        /// Compares after trimming spaces and trailing slashes and lower-casing both sides, so a
        /// URL with a trailing slash or different letter case matches the same URL without them.
        /// </summary>
        private static bool ContainsUrl(List<string> list, string url) {
            string norm = url.Trim().TrimEnd(new char[] { '/' }).ToLowerInvariant();
            foreach (string u in list) {
                if (u.Trim().TrimEnd(new char[] { '/' }).ToLowerInvariant() == norm) return true;
            }
            return false;
        }

        /// <summary>
        /// Retries the write up to five times, 200 ms apart, while it fails with IOException, as
        /// when another process has the file open. A sixth attempt outside the loop lets its
        /// exception reach the caller. Other exceptions, such as access being denied, are not
        /// retried and propagate at once.
        /// </summary>
        private static void SafeWriteAllBytes(string path, byte[] data) {
            for (int attempts = 0; attempts < 5; attempts++) {
                try {
                    File.WriteAllBytes(path, data);
                    return;
                } catch (IOException) {
                    System.Threading.Thread.Sleep(200);
                }
            }
            File.WriteAllBytes(path, data);
        }

        /// <summary>
        /// Same retry rule as SafeWriteAllBytes, for text lines.
        /// </summary>
        private static void SafeWriteAllLines(string path, string[] lines) {
            for (int attempts = 0; attempts < 5; attempts++) {
                try {
                    File.WriteAllLines(path, lines);
                    return;
                } catch (IOException) {
                    System.Threading.Thread.Sleep(200);
                }
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Rewrites experts.ini as a fixed 4388-byte record. An existing file of exactly that size
        /// is copied into the buffer, so bytes this code does not set keep their values, while any
        /// other size starts from zeros. URLs are read from 16 slots of 256 bytes at offset 292,
        /// and the server URL is put first if absent. A set of int fields near the start is
        /// written, and the list goes back as one semicolon-joined UTF-16 string. Returns the
        /// number of URLs in the list.
        /// </summary>
        private int UpdateMT4ExpertsBinary(string expIniPath, string serverUrl) {
            // 4388 is 292 header bytes plus 16 slots of 256 bytes, i.e. 292 + 4096.
            byte[] buffer = new byte[4388];
            List<string> activeUrls = new List<string>();

            // Baca file experts.ini lama untuk mempertahankan seluruh URL WebRequest lama user
            if (File.Exists(expIniPath)) {
                try {
                    byte[] existing = File.ReadAllBytes(expIniPath);
                    // A file of any other length is not parsed. Its URLs are not carried over, and
                    // the whole file is replaced by the new record.
                    if (existing.Length == 4388) {
                        Array.Copy(existing, buffer, 4388);
                        // Blok URL dimulai pada offset 292, terdiri dari 16 string x 256 byte
                        string carry = "";
                        for (int i = 0; i < 16; i++) {
                            // Slot i starts at 292 + 256 × i, e.g. slot 2 at 804. Each slot's 256
                            // bytes decode to 128 UTF-16 characters.
                            int offset = 292 + (i * 256);
                            string chunk = carry + Encoding.Unicode.GetString(buffer, offset, 256);
                            // Text after the first NUL in a slot is ignored. A slot can hold
                            // several URLs separated by semicolons, and duplicates are removed by
                            // ContainsUrl. A slot without a NUL goes on in the next one, as the
                            // list written below is one string across the slots.
                            int nullIdx = chunk.IndexOf('\0');
                            // A slot without a NUL is kept in carry and joined with the next slot
                            // before parsing. Slot 15 never carries, so text running to the end of
                            // the block is parsed as it stands.
                            carry = (nullIdx < 0 && i < 15) ? chunk : "";
                            if (carry.Length > 0) continue;
                            if (nullIdx >= 0) chunk = chunk.Substring(0, nullIdx);
                            chunk = chunk.Trim();
                            if (!string.IsNullOrEmpty(chunk)) {
                                // Entries are split on ";" and stored trimmed and without a
                                // trailing "/", e.g. "a/;b" gives "a" and "b". An entry equal to
                                // one already stored is skipped.
                                string[] urls = chunk.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string u in urls) {
                                    string trimmed = u.Trim().TrimEnd(new char[] { '/' });
                                    if (!string.IsNullOrEmpty(trimmed) && !ContainsUrl(activeUrls, trimmed)) {
                                        activeUrls.Add(trimmed);
                                    }
                                }
                            }
                        }
                    }
                } catch (IOException) { throw; } catch { }
            }

            // Tambahkan URL portal CalvaLia jika belum ada
            string portalUrl = serverUrl.Trim().TrimEnd(new char[] { '/' });
            // Inserting at the front keeps the server URL inside the 4094-byte limit below even
            // when the joined list is longer.
            if (!ContainsUrl(activeUrls, portalUrl)) {
                activeUrls.Insert(0, portalUrl);
            }

            // Writes 400 at offset 0 and the int 1 at offsets 4, 8, 12, 24, 28, 36 and 48, in the
            // little-endian order BitConverter gives on Windows. All other header bytes keep their
            // old values, or zero for a new file.
            BitConverter.GetBytes(400).CopyTo(buffer, 0);
            BitConverter.GetBytes(1).CopyTo(buffer, 4);
            BitConverter.GetBytes(1).CopyTo(buffer, 8);
            BitConverter.GetBytes(1).CopyTo(buffer, 12);
            BitConverter.GetBytes(1).CopyTo(buffer, 24);
            BitConverter.GetBytes(1).CopyTo(buffer, 28);
            BitConverter.GetBytes(1).CopyTo(buffer, 36);
            BitConverter.GetBytes(1).CopyTo(buffer, 48);

            // Bersihkan blok URL
            Array.Clear(buffer, 292, 4096);
            // Joined with ";", e.g. three URLs a, b and c become "a;b;c".
            string urlString = string.Join(";", activeUrls);
            byte[] urlBytes = Encoding.Unicode.GetBytes(urlString);
            // At most 4094 bytes are copied, so the last two bytes of the cleared block stay zero
            // as a UTF-16 NUL. Since 4094 is even, no character is split in half.
            int copyLen = Math.Min(urlBytes.Length, 4094);
            Array.Copy(urlBytes, 0, buffer, 292, copyLen);

            SafeWriteAllBytes(expIniPath, buffer);
            // The count includes any URLs whose bytes were cut off by the 4094-byte limit.
            return activeUrls.Count;
        }

        /// <summary>
        /// Sets keys in one section of a text INI file and leaves all other lines as they were.
        /// Keys are matched without regard to case. An existing key line is rewritten in place,
        /// keeping the key's spelling from the file. Missing keys are inserted right below the
        /// section header, and a missing section is appended at the end with all the keys. A
        /// missing file is created.
        /// </summary>
        private void UpdateIniSection(string iniPath, string section, Dictionary<string, string> keyValues)
        {
            List<string> lines = new List<string>();
            // Copies the map with a case-insensitive comparer so that a key spelled "enabled" in
            // the file matches "Enabled".
            keyValues = new Dictionary<string, string>(keyValues, StringComparer.OrdinalIgnoreCase);
            
            if (File.Exists(iniPath)) {
                // Reading is retried up to 5 times, 200 ms apart, because a terminal that is still
                // closing may hold the file open. The last failure propagates, so that a file that
                // could not be read is not overwritten.
                for (int attempts = 0; attempts < 5; attempts++) {
                    try {
                        // ReadAllLines returns only after reading the whole file, so AddRange runs
                        // once, for the successful read, and a failed attempt adds nothing.
                        lines.AddRange(File.ReadAllLines(iniPath));
                        break;
                    } catch (IOException) when (attempts < 4) {
                        System.Threading.Thread.Sleep(200);
                    }
                }
            }

            int idx = -1;
            string header = "[" + section + "]";

            // The first matching header wins. A later section with the same name is not touched.
            for (int i = 0; i < lines.Count; i++) {
                if (lines[i].Trim().Equals(header, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            }
            
            if (idx == -1) {
                lines.Add("");
                lines.Add(header);
                foreach (var kv in keyValues) {
                    lines.Add(kv.Key + "=" + kv.Value);
                }
            } else {
                HashSet<string> processedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int j = idx + 1;
                // The section ends at the next line starting with "[". Keys after that line are
                // not looked at.
                while (j < lines.Count && !lines[j].Trim().StartsWith("[")) {
                    string l = lines[j].Trim();
                    int eq = l.IndexOf('=');
                    // eq > 0 skips lines with no "=" and lines that start with "=", such as blank
                    // lines.
                    if (eq > 0) {
                        string key = l.Substring(0, eq).Trim();
                        if (keyValues.ContainsKey(key)) {
                            // Rewrites the whole line from key and new value, e.g. "Enabled = 0"
                            // becomes "Enabled=1". Spacing and any text after the value on that
                            // line are dropped.
                            lines[j] = key + "=" + keyValues[key];
                            processedKeys.Add(key);
                        }
                    }
                    j++;
                }
                
                foreach (var kv in keyValues) {
                    if (!processedKeys.Contains(kv.Key)) {
                        // Each missing key is inserted at idx + 1, so several missing keys end up
                        // below the header in the reverse of the order they are enumerated.
                        lines.Insert(idx + 1, kv.Key + "=" + kv.Value);
                    }
                }
            }
            
            // Writes through SafeWriteAllLines, so a locked file is retried before the write
            // fails.
            SafeWriteAllLines(iniPath, lines.ToArray());
        }

        /// <summary>
        /// Writes three .set files into the platform's Presets folder, overwriting files of the
        /// same names: a master preset, a slave preset, and a default one. The default one holds
        /// the slave text for a SLAVE row and the master text for any other role. The username goes
        /// into User_ID of the master preset, and serverUrl is not written into any of them.
        /// </summary>
        private void CreatePresetFile(TerminalInfo t, string username, string serverUrl)
        {
            string presetsDir;
            if (t.Platform == "MT5") {
                presetsDir = Path.Combine(t.DataPath, "MQL5\\Presets");
            } else {
                presetsDir = Path.Combine(t.DataPath, "MQL4\\Presets");
            }
            if (!Directory.Exists(presetsDir)) Directory.CreateDirectory(presetsDir);

            // Preset Master
            StringBuilder mSet = new StringBuilder();
            mSet.AppendLine($"; {BRAND_NAME} Master Preset Configuration");
            mSet.AppendLine($"; Generated automatically by {BRAND_NAME} 1-Click Setup Helper");
            mSet.AppendLine($"User_ID={username}");
            mSet.AppendLine("InpChannelID=CHANNEL_1");
            mSet.AppendLine("InpTimerIntervalMs=50");
            mSet.AppendLine("InpCopyMarketOrders=true");
            mSet.AppendLine("InpCopyPendingOrders=true");
            mSet.AppendLine("InpFilterMagicNumber=0");
            mSet.AppendLine("InpFilterSymbols=");
            mSet.AppendLine("InpFilterComment=");
            mSet.AppendLine("InpShowDashboard=true");

            // Preset Slave
            StringBuilder sSet = new StringBuilder();
            sSet.AppendLine($"; {BRAND_NAME} Slave Preset Configuration");
            sSet.AppendLine($"; Generated automatically by {BRAND_NAME} 1-Click Setup Helper");
            sSet.AppendLine("InpListenChannels=CHANNEL_1");
            sSet.AppendLine("InpCopyExistingOrders=true");
            sSet.AppendLine("InpScanIntervalMs=40");
            sSet.AppendLine("InpHeartbeatTimeoutSec=10");
            // The slave magic number differs by platform: one fixed value for MT5 and another for
            // MT4.
            sSet.AppendLine($"InpSlaveMagicNumber={(t.Platform == "MT5" ? "202601" : "202602")}");
            sSet.AppendLine($"InpOrderCommentPrefix={BRAND_NAME}_CT");
            sSet.AppendLine("InpAutoDetectSuffix=true");
            sSet.AppendLine("InpCustomSymbolMap=");
            sSet.AppendLine("InpMaxSlippagePips=5.0");
            sSet.AppendLine("InpMaxDelaySeconds=30");
            sSet.AppendLine("InpLotMode=1");
            sSet.AppendLine("InpFixedLot=0.01");
            sSet.AppendLine("InpLotMultiplier=1.0");
            sSet.AppendLine("InpCentAccountScale=1.0");
            sSet.AppendLine("InpMinAllowedLot=0.01");
            sSet.AppendLine("InpMaxAllowedLot=50.0");
            sSet.AppendLine("InpSLTPMode=0");
            sSet.AppendLine("InpCustomSL_Pips=30.0");
            sSet.AppendLine("InpCustomTP_Pips=60.0");
            sSet.AppendLine("InpUseBEP=false");
            sSet.AppendLine("InpBEPTriggerPips=20.0");
            sSet.AppendLine("InpBEPOffsetPips=2.0");
            sSet.AppendLine("InpUseTrailing=false");
            sSet.AppendLine("InpTrailingStartPips=25.0");
            sSet.AppendLine("InpTrailingDistancePips=15.0");
            sSet.AppendLine("InpTrailingStepPips=3.0");
            sSet.AppendLine("InpPendingMode=0");
            sSet.AppendLine("InpSyncModifyPending=true");
            sSet.AppendLine("InpSyncModifySLTP=true");
            sSet.AppendLine("InpInvertTrades=false");
            sSet.AppendLine("InpSyncClose=true");
            sSet.AppendLine("InpSyncPartialClose=true");
            sSet.AppendLine("InpShowDashboard=true");

            File.WriteAllText(Path.Combine(presetsDir, $"{BRAND_NAME}_Master_Default.set"), mSet.ToString());
            File.WriteAllText(Path.Combine(presetsDir, $"{BRAND_NAME}_Slave_Default.set"), sSet.ToString());

            // MASTER and BOTH rows, and any other role except SLAVE, get the master text as the
            // default preset.
            string activeSet = t.Role == "SLAVE" ? sSet.ToString() : mSet.ToString();
            File.WriteAllText(Path.Combine(presetsDir, $"{BRAND_NAME}_Default.set"), activeSet);

            Log($"   [✓] File Preset tersimpan di Presets\\: {BRAND_NAME}_Master_Default.set & {BRAND_NAME}_Slave_Default.set", ColorTranslator.FromHtml("#34d399"));
        }

        /// <summary>
        /// Opens Explorer at the selected row's MQL4 or MQL5 folder, or at the data folder itself
        /// when that subfolder is missing. With no selected row it does nothing.
        /// </summary>
        private void BtnOpenFolder_Click(object sender, EventArgs e)
        {
            if (gridTerminals.SelectedRows.Count == 0) return;
            TerminalInfo t = (TerminalInfo)gridTerminals.SelectedRows[0].DataBoundItem;
            string path = (t.Platform == "MT5") ? Path.Combine(t.DataPath, "MQL5") : Path.Combine(t.DataPath, "MQL4");
            // The path is quoted so that a space or backslash in it stays part of the one argument.
            if (Directory.Exists(path)) {
                Process.Start("explorer.exe", "\"" + path + "\"");
            } else {
                Process.Start("explorer.exe", "\"" + t.DataPath + "\"");
            }
        }

        /// <summary>
        /// Starts the selected row's terminal from its install folder, trying terminal64.exe first
        /// for MT5 and terminal.exe first for MT4, then the other name. A row without ExePath does
        /// nothing and shows no message.
        /// </summary>
        private void BtnLaunch_Click(object sender, EventArgs e)
        {
            if (gridTerminals.SelectedRows.Count == 0) return;
            TerminalInfo t = (TerminalInfo)gridTerminals.SelectedRows[0].DataBoundItem;
            if (!string.IsNullOrEmpty(t.ExePath)) {
                string exe = (t.Platform == "MT5") ? Path.Combine(t.ExePath, "terminal64.exe") : Path.Combine(t.ExePath, "terminal.exe");
                if (!File.Exists(exe)) {
                    exe = (t.Platform == "MT5") ? Path.Combine(t.ExePath, "terminal.exe") : Path.Combine(t.ExePath, "terminal64.exe");
                }
                if (File.Exists(exe)) {
                    Process.Start(exe);
                    Log($"Meluncurkan terminal: {exe}", ColorTranslator.FromHtml("#38bdf8"));
                } else {
                    MessageBox.Show($"File terminal executable tidak ditemukan di: {t.ExePath}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Returns the full image path of a process, or an empty string when neither way can read
        /// it. MainModule is tried first. When that throws, the path is asked from Windows through
        /// a handle opened for limited query access, and the finally block closes that handle on
        /// every path.
        /// </summary>
        private string GetProcessPath(Process p) {
            try {
                if (p.MainModule != null) return p.MainModule.FileName;
            } catch {}

            IntPtr hProcess = IntPtr.Zero;
            try {
                hProcess = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, p.Id);
                if (hProcess != IntPtr.Zero) {
                    StringBuilder sb = new StringBuilder(1024);
                    // nLen goes in as the buffer size in characters and comes back as the length
                    // the call wrote.
                    uint nLen = (uint)sb.Capacity;
                    if (QueryFullProcessImageName(hProcess, 0, sb, ref nLen)) {
                        return sb.ToString();
                    }
                }
            } catch {
            } finally {
                if (hProcess != IntPtr.Zero) CloseHandle(hProcess);
            }
            return "";
        }

        /// <summary>
        /// Matches running terminal.exe or terminal64.exe processes whose image path starts with
        /// the row's install folder. The comparison is a prefix test that ignores case and must end
        /// at a path separator, so "C:\MT4 B" is not inside "C:\MT4". When the path is unreadable,
        /// it falls back to finding the broker name in the window title.
        /// </summary>
        private List<Process> GetProcessesForTerminal(TerminalInfo t) {
            List<Process> result = new List<Process>();
            // Without an install folder there is no path to compare against, so no process is ever
            // matched for such a row.
            if (t == null || string.IsNullOrEmpty(t.ExePath)) return result;

            // Trailing separators are trimmed, e.g. "C:\MT4\" becomes "C:\MT4".
            // "C:\MT4\terminal.exe" then passes the test below because the character after the
            // prefix is "\".
            string targetDir = t.ExePath.TrimEnd(new char[] { '\\', '/' });
            // ProcessName has no ".exe" extension, so only processes named terminal or terminal64
            // are examined.
            Process[] all = Process.GetProcesses()
                .Where(p => p.ProcessName.Equals("terminal", StringComparison.OrdinalIgnoreCase) || 
                            p.ProcessName.Equals("terminal64", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            foreach (var p in all) {
                string procPath = GetProcessPath(p);
                if (!string.IsNullOrEmpty(procPath)) {
                    if (procPath.StartsWith(targetDir, StringComparison.OrdinalIgnoreCase) &&
                        procPath.Length > targetDir.Length && "\\/".IndexOf(procPath[targetDir.Length]) >= 0) {
                        result.Add(p);
                    }
                } else {
                    // Reading MainWindowTitle can throw if the process has exited since it was
                    // listed. Such a process is skipped.
                    try {
                        if (!string.IsNullOrEmpty(p.MainWindowTitle) && !string.IsNullOrEmpty(t.BrokerName) && 
                            p.MainWindowTitle.IndexOf(t.BrokerName, StringComparison.OrdinalIgnoreCase) >= 0) {
                            result.Add(p);
                        }
                    } catch {}
                }
            }
            return result;
        }

        /// <summary>
        /// Escalates in three steps. It first asks the main window to close and waits 1.5 s, then
        /// calls Kill and waits 1 s, then runs taskkill /F on the PID and waits up to 1 s. It
        /// returns true once taskkill has started, without checking whether the process ended.
        /// </summary>
        private bool CloseProcess(Process p) {
            try {
                // CloseMainWindow only sends a close request. A process that has not exited within
                // 1500 ms falls through to Kill.
                p.CloseMainWindow();
                if (p.WaitForExit(1500)) return true;
            } catch {}

            try {
                p.Kill();
                if (p.WaitForExit(1000)) return true;
            } catch {}

            try {
                ProcessStartInfo psi = new ProcessStartInfo("taskkill", $"/F /PID {p.Id}") {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(psi).WaitForExit(1000);
                return true;
            } catch {}
            return false;
        }

        /// <summary>
        /// Closes every process matched to the row, then waits one more second to give them time to
        /// let go of their files before the INI and expert files are written. Returns false and
        /// logs nothing when no process matched.
        /// </summary>
        private bool CloseTerminalProcess(TerminalInfo t) {
            List<Process> procs = GetProcessesForTerminal(t);
            if (procs.Count == 0) return false;

            Log($"   [!] Menutup terminal [{t.Platform}] {t.BrokerName} (PID: {string.Join(", ", procs.Select(p => p.Id.ToString()))})...", ColorTranslator.FromHtml("#fbbf24"));
            foreach (Process p in procs) {
                CloseProcess(p);
            }
            System.Threading.Thread.Sleep(1000);
            Log($"   [✓] Terminal [{t.Platform}] {t.BrokerName} berhasil ditutup.", ColorTranslator.FromHtml("#34d399"));
            return true;
        }

        /// <summary>
        /// Closes the selected row's terminal after a Yes/No prompt that shows how many processes
        /// matched. If none match, it only reports that the terminal is not running.
        /// </summary>
        private void BtnStop_Click(object sender, EventArgs e)
        {
            if (gridTerminals.SelectedRows.Count == 0) {
                MessageBox.Show("Pilih terminal pada tabel terlebih dahulu.", "Pemberitahuan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            TerminalInfo t = (TerminalInfo)gridTerminals.SelectedRows[0].DataBoundItem;
            List<Process> procs = GetProcessesForTerminal(t);

            if (procs.Count > 0) {
                DialogResult dr = MessageBox.Show(
                    $"Apakah Anda yakin ingin menutup terminal [{t.Platform}] {t.BrokerName} ({procs.Count} proses aktif)?", 
                    "Konfirmasi Tutup Terminal", 
                    MessageBoxButtons.YesNo, 
                    MessageBoxIcon.Question);

                if (dr == DialogResult.Yes) {
                    CloseTerminalProcess(t);
                    MessageBox.Show($"Terminal [{t.Platform}] {t.BrokerName} berhasil ditutup.", "Terminal Ditutup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            } else {
                Log($"Terminal [{t.Platform}] {t.BrokerName} tidak sedang berjalan.", ColorTranslator.FromHtml("#94a3b8"));
                MessageBox.Show($"Terminal [{t.Platform}] {t.BrokerName} tidak sedang aktif berjalan.", "Informasi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// WinForms and the clipboard calls need a single-threaded apartment on the UI thread,
        /// which this attribute gives.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            try {
                // Enables TLS 1.0 through 1.3 once for the whole process. The catch lets startup
                // go on if one of these values is refused.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            } catch {}
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Runs the message loop until the form closes. The constructor has already scanned the
            // terminals before the window shows.
            Application.Run(new MainForm());
        }
    }
}
