/*
 * Runs the setup button of MainForm against temporary terminal data folders and checks what it
 * leaves on disk, in the log, in the grid rows and in the message boxes it raises. Each test
 * builds folders through Harness, calls Start so the form scans them, then adjusts roles,
 * checkboxes, checked rows or the highlighted row before clicking. Results are read back from the
 * files written, from Harness.Dialogs (titles of the boxes answered, in order) and from the
 * TerminalInfo rows. Colours are read by raising the grid's own cell formatting hook through
 * StatusColour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace CalvaLia.SetupHelper.Tests
{
    public class ApplySetupTests
    {
        /// <summary>
        /// Builds the Experts path of an EA inside one data folder: a name ending in "ex5" goes
        /// under MQL5/Experts and any other name goes under MQL4/Experts.
        /// </summary>
        static string Experts(Harness h, string folder, string file) =>
            Path.Combine(h.TerminalRoot, folder, file.EndsWith("ex5") ? "MQL5" : "MQL4", "Experts", file);

        [Fact]
        public void ApplySetupCopiesTheEAsOfEachRoleAndWritesPresets()
        {
            using (Harness h = new Harness()) {
                h.AddTerminal("M5", "MQL5");
                h.AddTerminal("B5", "MQL5");
                h.AddTerminal("S4", "MQL4");
                h.AddTerminal("B4", "MQL4");
                h.Start();
                // Uses all three role values, with BOTH on each platform, so every EA and platform
                // pairing is copied at least once.
                var roles = new Dictionary<string, string> { { "M5", "MASTER" }, { "B5", "BOTH" }, { "S4", "SLAVE" }, { "B4", "BOTH" } };
                foreach (var r in roles) h.Row(r.Key).Role = r.Value;

                h.Click("btnApplySetup");

                // Exactly one box is expected, the closing summary, because no terminal is running
                // and so no close confirmation is asked.
                Assert.Equal(new[] { "Setup Selesai" }, h.Dialogs);
                Assert.Contains("SELESAI! Berhasil: 4 terminal | Gagal: 0 terminal.", h.Log);
                Assert.All(h.Rows, t => Assert.Equal("✓ Selesai Terpasang (Already Installed)", t.Status));
                // BOTH rows must get both EAs of their platform; the two checks after the loop
                // confirm that MASTER and SLAVE rows get only their own EA.
                string[] present = { "M5/CalvaLia_Master_MT5.ex5", "B5/CalvaLia_Master_MT5.ex5", "B5/CalvaLia_Slave_MT5.ex5",
                                     "S4/CalvaLia_Slave_MT4.ex4", "B4/CalvaLia_Master_MT4.ex4", "B4/CalvaLia_Slave_MT4.ex4" };
                foreach (string p in present) {
                    string[] parts = p.Split('/');
                    Assert.StartsWith("Stand-in for the compiled EA " + parts[1], File.ReadAllText(Experts(h, parts[0], parts[1])));
                }
                Assert.False(File.Exists(Experts(h, "M5", "CalvaLia_Slave_MT5.ex5")));
                Assert.False(File.Exists(Experts(h, "S4", "CalvaLia_Master_MT4.ex4")));

                string m5 = Path.Combine(h.TerminalRoot, "M5", "MQL5", "Presets");
                string s4 = Path.Combine(h.TerminalRoot, "S4", "MQL4", "Presets");
                Assert.Contains("User_ID=calvalia", File.ReadAllText(Path.Combine(m5, "CalvaLia_Master_Default.set")));
                Assert.Contains("InpSlaveMagicNumber=202602", File.ReadAllText(Path.Combine(s4, "CalvaLia_Slave_Default.set")));
                // For a single-role row the generic Default preset must be a byte-for-byte copy of
                // the role preset.
                Assert.Equal(File.ReadAllText(Path.Combine(m5, "CalvaLia_Master_Default.set")), File.ReadAllText(Path.Combine(m5, "CalvaLia_Default.set")));
                Assert.Equal(File.ReadAllText(Path.Combine(s4, "CalvaLia_Slave_Default.set")), File.ReadAllText(Path.Combine(s4, "CalvaLia_Default.set")));

                // Refresh rescans the folders, so these statuses are derived from the files the
                // setup wrote, and the roles are expected to be unchanged by the rescan.
                h.Click("btnRefresh");

                Assert.Equal("Already Installed (Master) [Algo ON]", h.Row("M5").Status);
                Assert.Equal("Already Installed (Master & Slave) [Algo ON]", h.Row("B5").Status);
                Assert.Equal("Already Installed (Slave) [Algo ON]", h.Row("S4").Status);
                Assert.Equal("Already Installed (Master & Slave) [Algo ON]", h.Row("B4").Status);
                foreach (var r in roles) Assert.Equal(r.Value, h.Row(r.Key).Role);
            }
        }

        [Fact]
        public void ApplySetupWritesTheConfigFilesAndKeepsTheirOtherLines()
        {
            using (Harness h = new Harness()) {
                string c5 = Path.Combine(h.AddTerminal("C5", "MQL5"), "config");
                string c4 = Path.Combine(h.AddTerminal("C4", "MQL4"), "config");
                Directory.CreateDirectory(c5);
                Directory.CreateDirectory(c4);
                // Seeds an Experts section with Enabled=0 and unrelated keys; after setup Enabled
                // must read 1 and Login and Keep must survive.
                string common = "[Common]\nLogin=123\n[Experts]\nEnabled=0\nKeep=me\n";
                File.WriteAllText(Path.Combine(c5, "common.ini"), common);
                File.WriteAllText(Path.Combine(c4, "terminal.ini"), "[Charts]\nMaxBars=5000\n");
                // Builds a zero-filled binary experts.ini with one UTF-16 URL list at offset 292
                // and a 121-character URL at offset 292+256, which is 242 bytes and so ends before
                // the next 256-byte step.
                byte[] oldExperts = new byte[4388];
                string longUrl = "https://long.example/" + new string('x', 100);
                Encoding.Unicode.GetBytes("https://old.example/;https://other.example").CopyTo(oldExperts, 292);
                Encoding.Unicode.GetBytes(longUrl).CopyTo(oldExperts, 292 + 256);
                File.WriteAllBytes(Path.Combine(c4, "experts.ini"), oldExperts);
                h.Start();

                // Clicks twice so the checks below also show that a second run adds no duplicate
                // keys or URLs and leaves the first backup in place.
                h.Click("btnApplySetup");
                h.Click("btnApplySetup");

                // Reads the expected URL value from the form's private static field by reflection
                // instead of copying it into the test.
                string hex = (string)typeof(MainForm).GetField("MASTER_MT5_WEBREQUEST_HEX", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                string[] ini5 = File.ReadAllLines(Path.Combine(c5, "common.ini"));
                int experts = Array.IndexOf(ini5, "[Experts]");
                // Compares the key lines sorted, so their order is not pinned; the next assertion
                // pins only that the Experts header sits after Login and before the URL line.
                Assert.Equal(new[] { "Login=123", "Enabled=1", "Keep=me", "AllowDllImport=1", "WebRequest=1", "WebRequestUrl=" + hex }.OrderBy(x => x),
                             ini5.Where(l => l.Contains("=")).OrderBy(x => x));
                Assert.True(experts > Array.IndexOf(ini5, "Login=123") && experts < Array.IndexOf(ini5, "WebRequestUrl=" + hex));
                // The backup still holds the text from before the first run, so the second run
                // does not replace it.
                Assert.Equal(common, File.ReadAllText(Path.Combine(c5, "common.ini.bak")));

                string[] ini4 = File.ReadAllLines(Path.Combine(c4, "terminal.ini"));
                Assert.Contains("MaxBars=5000", ini4);
                // Each MT4 key must appear after the Experts header that setup adds to a
                // terminal.ini which had none.
                foreach (string key in new[] { "AllowLiveTrading=1", "AllowDllImport=1", "Enabled=1", "WebRequest=1" })
                    Assert.True(Array.IndexOf(ini4, key) > Array.IndexOf(ini4, "[Experts]"), key);

                byte[] written = File.ReadAllBytes(Path.Combine(c4, "experts.ini"));
                Assert.Equal(4388, written.Length);
                // The file keeps its 4388 bytes; the 4096 bytes from offset 292 decode to 2048
                // UTF-16 characters, trailing NULs are trimmed, and the form's URL comes first,
                // then the old ones with the trailing slash dropped, then the long one.
                Assert.Equal("https://calvalia.example;https://old.example;https://other.example;" + longUrl, Encoding.Unicode.GetString(written, 292, 4096).TrimEnd('\0'));
                Assert.Equal(oldExperts, File.ReadAllBytes(Path.Combine(c4, "experts.ini.bak")));
                Assert.Contains("Total 4 URL terdaftar", h.Log);

                // A file that stays locked through the reads is left as it is, not overwritten.
                string[] before = File.ReadAllLines(Path.Combine(c5, "common.ini"));
                // common.ini is held for 1600 ms and experts.ini for 900 ms; in both cases the
                // file must be unchanged and the failure is logged against its terminal.
                ClickWithLocked(h, Path.Combine(c5, "common.ini"), 1600);
                Assert.Equal(before, File.ReadAllLines(Path.Combine(c5, "common.ini")));
                ClickWithLocked(h, Path.Combine(c4, "experts.ini"), 900);
                Assert.Equal(written, File.ReadAllBytes(Path.Combine(c4, "experts.ini")));
                Assert.Contains("✗ ERROR pada C4: ", h.Log);
            }
        }

        /// <summary>
        /// Opens the file with FileShare.None so every other open fails, and schedules a
        /// continuation that closes it after the given delay. Click blocks on the UI thread
        /// meanwhile, and the final Wait makes sure the handle is closed before the caller reads
        /// the file.
        /// </summary>
        static void ClickWithLocked(Harness h, string file, int ms)
        {
            FileStream held = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            var release = System.Threading.Tasks.Task.Delay(ms).ContinueWith(_ => held.Dispose());
            h.Click("btnApplySetup");
            release.Wait();
        }

        [Fact]
        public void WithoutCheckedRowsTheHighlightedRowIsSetUpAndWithoutOneNothing()
        {
            using (Harness h = new Harness()) {
                string a = h.AddTerminal("A5", "MQL5");
                string b = h.AddTerminal("B5", "MQL5");
                h.Start();
                // Clearing both the checkboxes and the grid highlight removes both sources of rows
                // to set up.
                h.Click("btnDeselectAll");
                h.Grid.ClearSelection();

                h.Click("btnApplySetup");

                // Only the notice box appears and neither data folder gains an entry.
                Assert.Equal(new[] { "Pemberitahuan" }, h.Dialogs);
                Assert.Equal(new[] { "MQL5" }, Directory.GetFileSystemEntries(a).Select(Path.GetFileName));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(b, "MQL5")));

                // With only B5 highlighted, setup runs on that row alone and also marks it
                // checked.
                h.Highlight("B5");
                h.Click("btnApplySetup");

                Assert.True(File.Exists(Path.Combine(b, "config", "common.ini")));
                Assert.False(Directory.Exists(Path.Combine(a, "config")));
                Assert.True(h.Row("B5").IsSelected);
                Assert.StartsWith("Not Installed", h.Row("A5").Status);
            }
        }

        /// <summary>
        /// Each case names a folder and the checkboxes that control it; config needs both its boxes
        /// cleared to be skipped. The loop expects each of the three folders to exist exactly when
        /// it is not the skipped one.
        /// </summary>
        [Theory]
        [InlineData("MQL5/Experts", "chkCopyEA")]
        [InlineData("config", "chkEnableAutoTrade", "chkAddWebRequest")]
        [InlineData("MQL5/Presets", "chkCreatePreset")]
        public void AnUncheckedOptionSkipsItsStep(string skipped, params string[] boxes)
        {
            using (Harness h = new Harness()) {
                string data = h.AddTerminal("O5", "MQL5");
                h.Start();
                foreach (string box in boxes) h.Get<CheckBox>(box).Checked = false;

                h.Click("btnApplySetup");

                foreach (string step in new[] { "MQL5/Experts", "config", "MQL5/Presets" })
                    Assert.Equal(step != skipped, Directory.Exists(Path.Combine(data, step)));
            }
        }

        [Fact]
        public void AfterASetupTheSetUpRowsCountAsInstalledAndShowTeal()
        {
            using (Harness h = new Harness()) {
                h.AddTerminal("DONE", "MQL5");
                h.AddTerminal("TODO", "MQL5");
                string old = h.AddTerminal("OLD4", "MQL4");
                Directory.CreateDirectory(Path.Combine(old, "MQL4", "Experts"));
                File.WriteAllText(Path.Combine(old, "MQL4", "Experts", "CalvaLia_Slave_MT4.ex4"), "ea");
                h.Start();
                h.Click("btnDeselectAll");
                h.Row("DONE").IsSelected = true;
                h.Click("btnApplySetup");

                h.Click("btnSelectUninstalled");

                Assert.False(h.Row("DONE").IsSelected);
                Assert.False(h.Row("OLD4").IsSelected);
                Assert.True(h.Row("TODO").IsSelected);
                // Rows set up in this session, rows found installed at scan time and rows not
                // installed are each expected to get a different status colour.
                Assert.Equal(ColorTranslator.FromHtml("#2dd4bf"), StatusColour(h, "DONE"));
                Assert.Equal(ColorTranslator.FromHtml("#34d399"), StatusColour(h, "OLD4"));
                Assert.Equal(ColorTranslator.FromHtml("#fbbf24"), StatusColour(h, "TODO"));
            }
        }

        /// <summary>
        /// Builds a formatting event for the row's status cell with an empty style and raises
        /// OnCellFormatting, so the grid's handlers write their colour into that style, which is
        /// returned.
        /// </summary>
        static Color StatusColour(Harness h, string folder)
        {
            int row = h.Rows.IndexOf(h.Row(folder));
            int column = h.Grid.Columns["colStatus"].Index;
            var e = new DataGridViewCellFormattingEventArgs(column, row, h.Grid.Rows[row].Cells[column].Value, typeof(string), new DataGridViewCellStyle());
            h.Raise(h.Grid, "OnCellFormatting", e);
            return e.CellStyle.ForeColor;
        }
    }
}
