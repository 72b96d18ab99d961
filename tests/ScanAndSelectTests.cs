/*
 * Checks how MainForm scans data folders into rows and how its smaller buttons behave. Folders
 * come from Harness.AddTerminal, Start triggers the scan, and the results are read from
 * Harness.Rows, the grid, a label, the log and the answered box titles. The server test runs a
 * local HttpListener on a free loopback port and counts the requests it gets. The selection and
 * role tests change rows through buttons, cell clicks and cell edits, then read TerminalInfo back.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CalvaLia.SetupHelper.Tests
{
    public class ScanAndSelectTests
    {
        [Fact]
        public void StartScansOneRowPerDataFolder()
        {
            using (Harness h = new Harness()) {
                // Given an install folder, the broker name is taken from its last segment; the MT4
                // folder has none, so its name falls back to the first eight characters of the
                // folder name.
                h.AddTerminal("AAAA1111BBBB2222", "MQL5", Path.Combine(h.Root, "install", "Broker Five"));
                string mt4 = h.AddTerminal("CCCC3333DDDD4444", "MQL4");
                Directory.CreateDirectory(Path.Combine(mt4, "MQL4", "Experts"));
                File.WriteAllText(Path.Combine(mt4, "MQL4", "Experts", "CalvaLia_Slave_MT4.ex4"), "ea");
                Directory.CreateDirectory(Path.Combine(mt4, "config"));
                File.WriteAllText(Path.Combine(mt4, "config", "terminal.ini"), "[Experts]\r\nEnabled=1\r\n");
                // Neither the Common folder nor a folder without any MQL folder may produce a row,
                // so only two rows remain.
                h.AddTerminal("Common", "MQL5");
                Directory.CreateDirectory(Path.Combine(h.TerminalRoot, "EEEE5555NoMql"));

                h.Start();

                Assert.Equal(2, h.Rows.Count);
                Assert.Equal(2, h.Grid.Rows.Count);
                TerminalInfo five = h.Row("AAAA1111BBBB2222");
                Assert.Equal("MT5", five.Platform);
                Assert.Equal("Broker Five", five.BrokerName);
                // Row order is not fixed here, so the MT5 row's expected role depends on its
                // position: MASTER when first, SLAVE otherwise.
                Assert.Equal(h.Rows[0] == five ? "MASTER" : "SLAVE", five.Role);
                Assert.Equal("Not Installed (Belum Ada) [Algo OFF]", five.Status);
                TerminalInfo four = h.Row("CCCC3333DDDD4444");
                Assert.Equal("MT4", four.Platform);
                Assert.Equal("CCCC3333", four.BrokerName);
                Assert.Equal("SLAVE", four.Role);
                // Algo ON comes from Enabled=1 in the MT4 terminal.ini written above.
                Assert.Equal("Already Installed (Slave) [Algo ON]", four.Status);
                Assert.True(h.Rows.All(t => t.IsSelected));
                Assert.Equal("Terminal Terdeteksi: 2 | Already Installed: 1 | Belum Terpasang: 1", h.Get<Label>("lblCount").Text);
                Assert.Contains("[ALREADY] [MT4] CCCC3333", h.Log);
                Assert.Contains("[BARU]    [MT5] Broker Five", h.Log);
            }
        }

        [Fact]
        public void TestServerReportsTheHttpStatusOrTheWarning()
        {
            // Binds to port 0 to get a free port from the system, then releases it so HttpListener
            // can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            int requests = 0;
            using (Harness h = new Harness())
            using (HttpListener listener = new HttpListener()) {
                listener.Prefixes.Add(url);
                listener.Start();
                // Background loop that counts requests and answers 200 for /ok and 503 otherwise;
                // GetContext throws once the listener is disposed, which ends the loop.
                Task.Run(() => {
                    try {
                        while (true) {
                            HttpListenerContext ctx = listener.GetContext();
                            requests++;
                            ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/ok" ? 200 : 503;
                            ctx.Response.Close();
                        }
                    } catch { }
                });
                h.Start();
                TextBox box = h.Get<TextBox>("txtServerUrl");

                box.Text = url + "ok";
                h.Click("btnTestServer");
                box.Text = url + "down";
                h.Click("btnTestServer");
                // A blank URL must only warn, which is why exactly two requests reach the
                // listener.
                box.Text = "  ";
                h.Click("btnTestServer");

                Assert.Contains("✓ Server CALVALIA TERHUBUNG! (HTTP 200", h.Log);
                Assert.Contains("✗ Gagal terhubung ke server: ", h.Log);
                Assert.Contains("(HTTP 503", h.Log);
                Assert.Equal(new[] { "Server Terhubung", "Error Koneksi", "Peringatan" }, h.Dialogs);
                Assert.Equal(2, requests);
            }
        }

        [Fact]
        public void CopyUrlLogsTheUrl()
        {
            using (Harness h = new Harness()) {
                h.Start();
                // The surrounding spaces must be trimmed before the URL is logged.
                h.Get<TextBox>("txtServerUrl").Text = " https://portal.example/ea ";
                h.Click("btnCopyUrl");
                // Each log line carries a bracketed prefix, so only the text after "] " is
                // matched.
                Assert.Contains(h.Log.Split('\n'), line => line.TrimEnd().EndsWith("] ✓ URL Server disalin ke clipboard: https://portal.example/ea"));
                Assert.Equal(new[] { "URL Berhasil Disalin" }, h.Dialogs);
            }
        }

        [Fact]
        public void SelectionButtonsAndRowClicksSetIsSelected()
        {
            using (Harness h = new Harness()) {
                h.AddTerminal("NEW00001", "MQL5");
                string old = h.AddTerminal("OLD00002", "MQL4");
                Directory.CreateDirectory(Path.Combine(old, "MQL4", "Experts"));
                File.WriteAllText(Path.Combine(old, "MQL4", "Experts", "CalvaLia_Master_MT4.ex4"), "ea");
                h.Start();
                TerminalInfo fresh = h.Row("NEW00001"), installed = h.Row("OLD00002");
                int freshIndex = h.Rows.IndexOf(fresh);

                h.Click("btnDeselectAll");
                Assert.False(fresh.IsSelected || installed.IsSelected);
                // Expected sequence on the fresh row: a click in column 2 checks it, a click in
                // column 3 leaves it checked, and a click in column 4 unchecks it; the installed
                // row stays untouched.
                h.Raise(h.Grid, "OnCellClick", new DataGridViewCellEventArgs(2, freshIndex));
                Assert.True(fresh.IsSelected);
                Assert.False(installed.IsSelected);
                h.Raise(h.Grid, "OnCellClick", new DataGridViewCellEventArgs(3, freshIndex));
                Assert.True(fresh.IsSelected);
                h.Raise(h.Grid, "OnCellClick", new DataGridViewCellEventArgs(4, freshIndex));
                Assert.False(fresh.IsSelected);

                h.Click("btnSelectAll");
                Assert.True(fresh.IsSelected && installed.IsSelected);
                h.Click("btnSelectUninstalled");
                Assert.True(fresh.IsSelected);
                Assert.False(installed.IsSelected);
            }
        }

        [Fact]
        public void RoleButtonsAndComboSetRoles()
        {
            using (Harness h = new Harness()) {
                h.AddTerminal("T1", "MQL5");
                h.AddTerminal("T2", "MQL4");
                h.AddTerminal("T3", "MQL5");
                h.Start();

                h.Click("btnSetAllMaster");
                Assert.All(h.Rows, t => Assert.Equal("MASTER", t.Role));
                h.Click("btnSetAllSlave");
                Assert.All(h.Rows, t => Assert.Equal("SLAVE", t.Role));
                // Auto roles give MASTER to the first row and SLAVE to the others.
                h.Click("btnAutoRoles");
                Assert.Equal(new[] { "MASTER", "SLAVE", "SLAVE" }, h.Rows.Select(t => t.Role));
                // An edit made in the role cell must be written back to the row object.
                h.Grid.Rows[1].Cells["colRole"].Value = "BOTH";
                Assert.Equal("BOTH", h.Rows[1].Role);
            }
        }
    }
}
