/*
 * Tests launching, closing and folder opening by putting fake executables where MainForm looks for
 * them on a Unix-like host. Recorder writes a shell script that saves its own path and arguments,
 * and RunningTerminal starts a copy of /bin/sleep named terminal64.exe so a live process sits in
 * an install folder. Each test builds rows through Harness with an origin.txt pointing at those
 * folders. It then checks process exits, the recorded command line, the log and the answered box
 * titles, and kills any fake terminal that is left running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CalvaLia.SetupHelper.Tests
{
    public class TerminalProcessTests
    {
        /// <summary>Writes an executable script that records its arguments in a file beside it.</summary>
        static string Recorder(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\nprintf '%s' \"$0 $*\" > \"$0.ran\"\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path + ".ran";
        }

        static string WaitForText(string file)
        {
            // Polls for up to 100 × 100 ms and waits another 100 ms so the write can finish;
            // backslashes become slashes so paths compare the same way on both sides.
            for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
            Thread.Sleep(100);
            return File.ReadAllText(file).Trim().Replace('\\', '/');
        }

        /// <summary>Starts a copy of the native sleep as terminal64.exe in the install folder.</summary>
        static Process RunningTerminal(string installDir)
        {
            Directory.CreateDirectory(installDir);
            string exe = Path.Combine(installDir, "terminal64.exe");
            // A copy of sleep named terminal64.exe, run for 120 seconds, gives a live process
            // whose executable lies in the install folder.
            File.Copy("/bin/sleep", exe);
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            return Process.Start(new ProcessStartInfo(exe, "120") { UseShellExecute = false });
        }

        [Fact]
        public void LaunchStartsTheTerminalOfTheRowOrWarns()
        {
            using (Harness h = new Harness()) {
                string install = Path.Combine(h.Root, "install", "Broker5");
                string ran = Recorder(Path.Combine(install, "terminal64.exe"));
                h.AddTerminal("L5", "MQL5", install);
                // The install folder of E4 holds no executable, which produces the single Error
                // box.
                h.AddTerminal("E4", "MQL4", Path.Combine(h.Root, "install", "Empty"));
                h.Start();

                h.Highlight("L5");
                h.Click("btnLaunch");
                h.Highlight("E4");
                h.Click("btnLaunch");

                // The script got no arguments, so the recorded text is only its own path.
                Assert.Equal(Path.Combine(install, "terminal64.exe"), WaitForText(ran));
                Assert.Contains("Meluncurkan terminal: " + Path.Combine(install, "terminal64.exe"), h.Log);
                Assert.Equal(new[] { "Error" }, h.Dialogs);
            }
        }

        [Fact]
        public void CloseEndsTheRunningTerminalOfTheRowOnly()
        {
            using (Harness h = new Harness()) {
                // Beta's path starts with Alpha's path, so closing by prefix would hit both; only
                // Alpha's process may end.
                string alpha = Path.Combine(h.Root, "install", "Alpha"), beta = alpha + " Beta";
                Process mine = RunningTerminal(alpha), other = RunningTerminal(beta);
                try {
                    h.AddTerminal("A5", "MQL5", alpha);
                    h.AddTerminal("B5", "MQL5", beta);
                    h.Start();
                    h.Highlight("A5");

                    // Yes answers the confirmation and the following Terminal Ditutup box gets OK.
                    // The second click finds nothing running and raises the Informasi box.
                    h.Click("btnStop", DialogResult.Yes);
                    Assert.True(mine.WaitForExit(5000));
                    Assert.False(other.HasExited);
                    h.Click("btnStop");

                    Assert.Equal(new[] { "Konfirmasi Tutup Terminal", "Terminal Ditutup", "Informasi" }, h.Dialogs);
                    Assert.Contains("Terminal [MT5] Alpha tidak sedang berjalan.", h.Log);
                } finally {
                    // Kills whichever fake terminal is still running so no sleep process outlives
                    // the test.
                    foreach (Process p in new[] { mine, other }) if (!p.HasExited) p.Kill();
                }
            }
        }

        [Fact]
        public void ApplySetupClosesARunningTerminalFirstOrAsks()
        {
            using (Harness h = new Harness()) {
                string install = Path.Combine(h.Root, "install", "Running");
                Process terminal = RunningTerminal(install);
                try {
                    string data = h.AddTerminal("R5", "MQL5", install);
                    h.Start();
                    // With auto-close off, setup asks first; Cancel must stop it before any config
                    // is written and leave the terminal running.
                    h.Get<CheckBox>("chkAutoClose").Checked = false;

                    h.Click("btnApplySetup", DialogResult.Cancel);

                    Assert.Equal(new[] { "Konfirmasi Tutup Terminal Terpilih" }, h.Dialogs);
                    Assert.Contains("Setup dibatalkan oleh pengguna.", h.Log);
                    Assert.False(Directory.Exists(Path.Combine(data, "config")));
                    Assert.False(terminal.HasExited);

                    h.Get<CheckBox>("chkAutoClose").Checked = true;
                    h.Click("btnApplySetup");

                    Assert.True(terminal.WaitForExit(5000));
                    Assert.True(File.Exists(Path.Combine(data, "config", "common.ini")));
                    // The close message must appear in the log before the first EA copy message.
                    int closed = h.Log.IndexOf("[!] Menutup terminal [MT5] Running");
                    Assert.InRange(closed, 0, h.Log.IndexOf("[+] Master EA MT5"));
                } finally {
                    if (!terminal.HasExited) terminal.Kill();
                }
            }
        }

        [Fact]
        public void OpenFolderShowsTheMqlFolderOrTheDataFolder()
        {
            // Puts the recorder first on PATH, with the Unix ":" separator, so the explorer.exe
            // the form starts is the script; the old PATH is restored in finally.
            string path = Environment.GetEnvironmentVariable("PATH");
            using (Harness h = new Harness()) {
                string bin = Path.Combine(h.Root, "bin");
                string ran = Recorder(Path.Combine(bin, "explorer.exe"));
                Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
                try {
                    string data = h.AddTerminal("F4", "MQL4");
                    h.Start();
                    h.Highlight("F4");

                    h.Click("btnOpenFolder");
                    // The recorded text is "$0 args", so it ends with a space and the folder
                    // opened.
                    Assert.EndsWith(" " + Path.Combine(data, "MQL4"), WaitForText(ran));
                    File.Delete(ran);
                    // Once the MQL4 folder is gone, the data folder itself must be opened instead.
                    Directory.Delete(Path.Combine(data, "MQL4"));
                    h.Click("btnOpenFolder");
                    Assert.EndsWith(" " + data, WaitForText(ran));
                } finally {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
        }
    }
}
