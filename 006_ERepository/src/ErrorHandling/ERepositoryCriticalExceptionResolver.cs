/*
 * Builds a plain-text error report, writes it to Trace and shows it in a modal window. The report
 * is made from the settable product and user properties, the machine, the exception, an optional
 * reporting stack trace and the lines held by each BlackBoxTraceListener in Trace.Listeners.
 * Resolve calls CreateReport first and then CreateReportForm, so the report is already in the
 * trace output before the window blocks the caller.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VALVIVEX.Tools;
using ERepository.Properties;

namespace ERepository.ErrorHandling
{
    /// <summary>
    /// Default handler of unexpected errors: writes an error report (product, user, machine, the
    /// exception, where it was reported from and the last lines of the black box trace) to Trace
    /// and shows it in a window from which the user can copy it and send it to support.
    /// </summary>
    public class ERepositoryCriticalExceptionResolver : ICriticalExceptionResolver
    {
        public string UserName { get; set; }
        public string UserEmail { get; set; }
        public string UserHcpCode { get; set; }
        public string UserLicenceSerialNumber { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public DateTime BuildTime { get; set; }

        /// <summary>
        /// A null exception throws ArgumentNullException, while a null stackTrace only drops the
        /// "Reported from" section. The form is disposed after ShowDialog returns, whichever way it
        /// was closed.
        /// </summary>
        public void Resolve(IWin32Window owner, Exception ex, StackTrace stackTrace)
        {
            if (ex == null)
                throw new ArgumentNullException(nameof(ex));
            string report = CreateReport(ex, stackTrace);
            // Written only after CreateReport has collected the black box lines, so the report is
            // not part of its own recent trace; a registered black box listener records it as one
            // later entry.
            Trace.WriteLine(report);
            using (Form form = CreateReportForm(ex.Message, report))
            {
                form.ShowDialog(owner);
            }
        }

        internal string CreateReport(Exception ex, StackTrace stackTrace)
        {
            var sb = new StringBuilder();
            // BuildTime is printed as stored and labelled UTC; nothing here converts it.
            sb.AppendLine($"Product: {ProductName} {ProductVersion}, build {BuildTime:yyyy-MM-dd HH:mm:ss} UTC");
            sb.AppendLine($"User: {UserName} <{UserEmail}>, HCP code: {UserHcpCode}, licence: {UserLicenceSerialNumber}");
            sb.AppendLine($"Machine: {Environment.MachineName}, {Environment.OSVersion}, CLR {Environment.Version}");
            sb.AppendLine($"Time: {DateTime.Now:o}");
            sb.AppendLine();
            sb.AppendLine(ex.ToString());
            if (stackTrace != null)
            {
                sb.AppendLine();
                sb.AppendLine("Reported from:");
                sb.AppendLine(stackTrace.ToString());
            }
            // The lines of all registered black box listeners are joined, each listener's oldest
            // first; with no such listener the section is left out.
            string[] recent = Trace.Listeners.OfType<BlackBoxTraceListener>().SelectMany(L => L.GetLines()).ToArray();
            if (recent.Length > 0)
            {
                sb.AppendLine("Recent trace:");
                foreach (string line in recent)
                    sb.AppendLine(line);
            }
            return sb.ToString();
        }

        private static Form CreateReportForm(string message, string report)
        {
            var form = new Form
            {
                Text = Resources.ERROR,
                ClientSize = new Size(640, 420),
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                ShowInTaskbar = false
            };
            var lblMessage = new Label { Text = message, Dock = DockStyle.Top, Height = 48, Padding = new Padding(8) };
            var txtReport = new TextBox { Text = report, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
            var pnlButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
            var btnClose = new Button { Text = "Close", DialogResult = DialogResult.OK };
            var btnCopy = new Button { Text = "Copy" };
            // The handler copies the captured report string, not the text box contents, so the
            // whole report is copied whatever is selected.
            btnCopy.Click += (s, e) => Clipboard.SetText(report);
            pnlButtons.Controls.Add(btnClose);
            pnlButtons.Controls.Add(btnCopy);
            // Docking is laid out from the last added control backwards, so the label and the
            // button panel take the top and bottom first and the Fill text box gets the space that
            // remains.
            form.Controls.Add(txtReport);
            form.Controls.Add(pnlButtons);
            form.Controls.Add(lblMessage);
            // Close is both accept and cancel button, so Enter and Escape also end the dialog with
            // DialogResult.OK.
            form.AcceptButton = btnClose;
            form.CancelButton = btnClose;
            return form;
        }
    }
}
