// Stand-in for the CmdWindow console control (outside code that no registry serves): a text box
// that shows the redirected output of the process it is bound to, with only the members Form1 uses.
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace CmdWindow
{
    public class CmdWindowBoxSync : TextBox
    {
        private Process process;

        // Kept for Form1; this stand-in sends no input, so there is no last input to match.
        public bool IgnoreOutputTextMatchingLastInput { get; set; }

        /// <summary>
        /// Re-binds the console to a new process: the box is emptied, then its redirected standard
        /// output and error are shown line by line as they arrive. Lines of an earlier process are dropped.
        /// </summary>
        public void Init(Process process)
        {
            this.process = process;
            Clear();
            process.OutputDataReceived += (s, e) => Append(process, e.Data);
            process.ErrorDataReceived += (s, e) => Append(process, e.Data);
            if (process.StartInfo.RedirectStandardOutput)
                process.BeginOutputReadLine();
            if (process.StartInfo.RedirectStandardError)
                process.BeginErrorReadLine();
        }

        private void Append(Process source, string line)
        {
            if (line == null || IsDisposed || !IsHandleCreated)
                return;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    if (source == process && !IsDisposed)
                        AppendText(line + Environment.NewLine);
                });
            }
            catch (InvalidOperationException)
            {
                // The control went away between the check and the call: the line is dropped.
            }
        }
    }
}
