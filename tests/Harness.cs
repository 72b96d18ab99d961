/*
 * Hosts MainForm for the tests on a throwaway folder tree. The constructor points XDG_CONFIG_HOME
 * into a unique temporary root, AddTerminal fills it with data folders, and Start then builds and
 * shows the form so it scans them. Reflection reads the form's private fields and calls protected
 * On… methods, while a timer answers the modal boxes those calls open. Dispose closes the form and
 * deletes the tree. The environment variable is process-wide, which is why the assembly attribute
 * turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvaLia.SetupHelper.Tests
{
    /// <summary>
    /// Builds MainForm as Main does, on a data tree made under the test's own XDG_CONFIG_HOME,
    /// and answers the message boxes that its handlers end in.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        /// <summary>
        /// Wide enough to reach private fields and protected methods, instance or static.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// A new GUID per harness keeps each test's tree apart from every other one.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "setuphelper-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Titles of every box answered since the harness was built, in the order they appeared.
        /// </summary>
        public readonly List<string> Dialogs = new List<string>();
        public MainForm Form;

        public Harness()
        {
            Directory.CreateDirectory(TerminalRoot);
            // Set here, before Start builds the form, so the form reads the redirected location.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "cfg"));
        }

        public string TerminalRoot => Path.Combine(Root, "cfg", "MetaQuotes", "Terminal");

        /// <summary>Makes a data folder holding the MQL folder, and origin.txt naming installDir when given.</summary>
        public string AddTerminal(string folder, string mql, string installDir = null)
        {
            string dataPath = Path.Combine(TerminalRoot, folder);
            Directory.CreateDirectory(Path.Combine(dataPath, mql));
            if (installDir != null) {
                Directory.CreateDirectory(installDir);
                // Writes the install path followed by CRLF.
                File.WriteAllText(Path.Combine(dataPath, "origin.txt"), installDir + "\r\n");
            }
            return dataPath;
        }

        public void Start()
        {
            Form = new MainForm();
            Form.Show();
            // Processes the messages queued by Show before the test continues.
            Application.DoEvents();
        }

        public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, Any).GetValue(Form);
        public List<TerminalInfo> Rows => Get<List<TerminalInfo>>("terminals");
        public TerminalInfo Row(string folder) => Rows.Single(t => t.FolderName == folder);
        public string Log => Get<RichTextBox>("txtLog").Text;
        public DataGridView Grid => Get<DataGridView>("gridTerminals");

        public void Highlight(string folder)
        {
            int i = Rows.IndexOf(Row(folder));
            Grid.ClearSelection();
            // Setting CurrentCell and Selected together gives the grid a highlighted row.
            Grid.CurrentCell = Grid.Rows[i].Cells[1];
            Grid.Rows[i].Selected = true;
        }

        /// <summary>Clicks a button of the form through its own Click handlers.</summary>
        public void Click(string button, params DialogResult[] answers) => Raise(Get<Button>(button), "OnClick", EventArgs.Empty, answers);

        /// <summary>Calls a protected On... method of a control, answering each message box in turn.</summary>
        public void Raise(object control, string method, EventArgs args, params DialogResult[] answers)
        {
            // A Windows Forms timer ticks on the UI thread, and the modal box runs its own message
            // loop, so each tick finds the box while the On… call is still blocked.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) => {
                foreach (Form f in Application.OpenForms) {
                    if (f == Form) continue;
                    // Answers are picked by the total count of boxes answered so far, not per
                    // call. For example, with one earlier box and answers {Yes}, index 1 is past
                    // the end, so OK is used.
                    DialogResult answer = Dialogs.Count < answers.Length ? answers[Dialogs.Count] : DialogResult.OK;
                    Dialogs.Add(f.Text);
                    // Button text is compared with the enum name after removing "&", so "&Yes"
                    // matches Yes; a box with no matching button is closed.
                    Button b = f.Controls.OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == answer.ToString());
                    if (b != null) b.PerformClick(); else f.Close();
                    break;
                }
            };
            timer.Start();
            try {
                // Invokes the first method with that name that takes exactly one parameter.
                control.GetType().GetMethods(Any).First(m => m.Name == method && m.GetParameters().Length == 1).Invoke(control, new object[] { args });
            } finally {
                timer.Stop();
                timer.Dispose();
            }
        }

        public void Dispose()
        {
            if (Form != null) {
                Form.Close();
                Form.Dispose();
            }
            // Deletion errors are swallowed so cleanup never fails a test.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
