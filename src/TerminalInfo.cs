/*
 * Holds one terminal's details as independent settable properties with no validation, so each
 * string stays null until assigned.
 */
using System.Windows.Forms;

namespace CalvaLia.SetupHelper
{
    public class TerminalInfo
    {
        /// <summary>
        /// Defaults to false until set.
        /// </summary>
        public bool IsSelected { get; set; }
        public string FolderName { get; set; }
        public string DataPath { get; set; }
        public string Platform { get; set; }
        public string BrokerName { get; set; }
        public string ExePath { get; set; }
        public string Role { get; set; }
        public string Status { get; set; }
    }
}
