/*
 * A Windows Forms window that runs GDAL command-line tools on a chosen GeoTIFF and shows their
 * output in the rtb console box. The constructor looks for the tool folder in two fixed install
 * paths. If neither exists, it shows a button that lets the user browse for a folder holding
 * gdalinfo.exe. The tool list is enabled only once strGDALPath is set. Picking a list entry stops
 * the previous run, asks for a file, builds a CMD.EXE command line and starts it through
 * RunCmdLineProcess. Startup also sets the per-user Windows Error Reporting value DontShowUI to 0,
 * and FormClosing writes the saved value back after killing running processes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OSGeo4WInterface
{
    public class Form1 : Form
    {
        /// <summary>
        /// Folder holding the GDAL executables, with no trailing separator. Commands append
        /// "\gdalinfo.exe" or "\..\OSGeo4W" to it. GDALBox stays disabled while it is unset.
        /// </summary>
        string strGDALPath;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Last process started by RunCmdLineProcess. DestroyExecutingProcess kills and disposes
        /// it, then resets it to null.
        /// </summary>
        private Process runningProcess = null;
        private System.Windows.Forms.ComboBox GDALBox;
        private System.Windows.Forms.Button ButtonGDALFind;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox UriTxt;
        private CmdWindow.CmdWindowBoxSync rtb;
        /// <summary>
        /// DontShowUI value read at startup. It stays -1 when the key or value was missing or
        /// unreadable, which means there is nothing to restore on close.
        /// </summary>
        private int m_nOldShowUI = -1;

	    /// <summary>
	    /// Hides the text caret of the window with the given handle, so the read-only boxes show no
	    /// cursor.
	    /// </summary>
	    [DllImport("user32.dll", CharSet = CharSet.Auto)]
	    static extern bool HideCaret(IntPtr hWnd);

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.GDALBox = new System.Windows.Forms.ComboBox();
            this.ButtonGDALFind = new System.Windows.Forms.Button();
            this.UriTxt = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.rtb = new CmdWindow.CmdWindowBoxSync();
            this.SuspendLayout();
            // 
            // GDALBox
            // 
            this.GDALBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.GDALBox.Enabled = false;
            this.GDALBox.Font = new System.Drawing.Font("Arial Narrow", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.GDALBox.FormattingEnabled = true;
            this.GDALBox.Items.AddRange(new object[] {
            "<Select a GDAL function>",
            "GDALINFO    - Displays various information about a GDAL supported raster dataset" +
                "",
            "GDAL2TILES  - Generates a Google Earth KML Superoverlay from a GeoTIFF",
            "Interface test - Executes a DIR C:\\"});
            this.GDALBox.Location = new System.Drawing.Point(12, 38);
            this.GDALBox.Name = "GDALBox";
            this.GDALBox.Size = new System.Drawing.Size(626, 23);
            this.GDALBox.TabIndex = 45;
            this.GDALBox.SelectedIndexChanged += new System.EventHandler(this.GDALBox_SelectedIndexChanged);
            // 
            // ButtonGDALFind
            // 
            this.ButtonGDALFind.Location = new System.Drawing.Point(12, 38);
            this.ButtonGDALFind.Name = "ButtonGDALFind";
            this.ButtonGDALFind.Size = new System.Drawing.Size(626, 21);
            this.ButtonGDALFind.TabIndex = 46;
            this.ButtonGDALFind.Text = "FIND OSGEO4W";
            this.ButtonGDALFind.UseVisualStyleBackColor = true;
            this.ButtonGDALFind.Visible = false;
            this.ButtonGDALFind.Click += new System.EventHandler(this.ButtonGDALFind_Click);
            // 
            // UriTxt
            // 
            this.UriTxt.Location = new System.Drawing.Point(111, 12);
            this.UriTxt.Name = "UriTxt";
            this.UriTxt.ReadOnly = true;
            this.UriTxt.Size = new System.Drawing.Size(527, 20);
            this.UriTxt.TabIndex = 47;
            this.UriTxt.GotFocus += new System.EventHandler(this.UriTxt_GotFocus);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(98, 13);
            this.label1.TabIndex = 49;
            this.label1.Text = "Last GeoTIFF map:";
            // 
            // rtb
            // 
            this.rtb.Font = new System.Drawing.Font("Consolas", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rtb.IgnoreOutputTextMatchingLastInput = true;
            this.rtb.Location = new System.Drawing.Point(12, 67);
            this.rtb.Multiline = true;
            this.rtb.Name = "rtb";
            this.rtb.ReadOnly = true;
            this.rtb.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.rtb.Size = new System.Drawing.Size(626, 384);
            this.rtb.TabIndex = 48;
            this.rtb.GotFocus += new System.EventHandler(this.rtb_GotFocus);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(650, 463);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.rtb);
            this.Controls.Add(this.UriTxt);
            this.Controls.Add(this.GDALBox);
            this.Controls.Add(this.ButtonGDALFind);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "OSGEO4W interface - by JALRADOR";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }


	    public void HideCarets()
	    {
		    HideCaret(this.rtb.Handle);
            HideCaret(UriTxt.Handle);
	    }

        /// <summary>
        /// Opens the key for writing and parses DontShowUI as an int. It writes nValue only when it
        /// differs from the stored value and returns the old value. For example, with a stored 1,
        /// WriteShowUI(0) writes 0 and returns 1. If the key or value is absent, nothing is written
        /// and -1 comes back. Exceptions are swallowed.
        /// </summary>
        private int WriteShowUI(int nValue)
        {
            int nOldValue = -1;
            RegistryKey rkey = null;

            try
            {
                rkey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting", true);
                if (rkey != null)
                {
                    if (rkey.GetValue("DontShowUI") != null)
                    {
                        nOldValue = Int32.Parse(rkey.GetValue("DontShowUI").ToString());

                        if (nOldValue != nValue)
                            rkey.SetValue("DontShowUI", nValue);
                    }
                    rkey.Close();
                }
            }
            catch
            {
            }

            return (nOldValue);
        }


        public Form1()
        {
            InitializeComponent();

            ButtonGDALFind.Enabled = false;
            ButtonGDALFind.Visible = false;

            GDALBox.Enabled = false;
            GDALBox.Visible = false;

            // The 64-bit Program Files folder is checked before the x86 one, and the tools are
            // taken from its bin subfolder. Setting SelectedIndex to 0 fires the change handler,
            // which returns at once for index 0.
            if (System.IO.Directory.Exists(@"C:\Program Files\QGIS Valmiera"))
            {
                strGDALPath = @"C:\Program Files\QGIS Valmiera\bin";

                ButtonGDALFind.Enabled = false;
                ButtonGDALFind.Visible = false;

                GDALBox.Enabled = true;
                GDALBox.Visible = true;
                GDALBox.SelectedIndex = 0;
            }
            else if (System.IO.Directory.Exists(@"C:\Program Files (x86)\QGIS Valmiera"))
            {
                strGDALPath = @"C:\Program Files (x86)\QGIS Valmiera\bin";

                ButtonGDALFind.Enabled = false;
                ButtonGDALFind.Visible = false;

                GDALBox.Enabled = true;
                GDALBox.Visible = true;
                GDALBox.SelectedIndex = 0;
            }

            else
            {
                // Neither install folder exists, so the user must locate the tools by hand.
                ButtonGDALFind.Visible = true;
                ButtonGDALFind.Enabled = true;
            }

            // The old value is kept so that Form1_FormClosing can put it back.
            m_nOldShowUI = WriteShowUI(0);

            HideCarets();
        }

        private void ButtonGDALFind_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() != DialogResult.OK)
                return;

            // Only the chosen folder itself is searched, so the user must pick the folder that
            // directly contains gdalinfo.exe, not an install root above it.
            string strFirstFile = Directory.GetFiles(dialog.SelectedPath, "gdalinfo.exe", SearchOption.TopDirectoryOnly).FirstOrDefault();

            if (strFirstFile == null)
            {
                MessageBox.Show("GDAL executables not found!");
                return;
            }

            strGDALPath=dialog.SelectedPath;

            ButtonGDALFind.Enabled = false;
            ButtonGDALFind.Visible = false;

            GDALBox.Enabled = true;
            GDALBox.Visible = true;
        }


        /// <summary>
        /// Kills the tracked process if it is still running, then kills every process on the
        /// machine named python. That catches a gdal2tiles run, whose Python interpreter is started
        /// under CMD.EXE rather than being runningProcess itself. An exception stops the remaining
        /// kills and is shown in a message box.
        /// </summary>
        private void DestroyExecutingProcess()
        {
            try
            {
                if (runningProcess != null)
                {
                    if (!runningProcess.HasExited)
                        runningProcess.Kill();
                    runningProcess.Dispose();
                    runningProcess = null;
                }


                Process[] prs = Process.GetProcessesByName("python");
                for (int i = 0; i < prs.Length; i++)
                {
                    prs[i].Kill();
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("DestoryExecutingProcess: Exception=" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Running processes are stopped first. DontShowUI is restored only if a value was actually
        /// read at startup.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            DestroyExecutingProcess();

            if (m_nOldShowUI != -1)
            {
                WriteShowUI(m_nOldShowUI);
            }
        }

        /// <summary>
        /// Index 0 is the prompt entry. Resetting SelectedIndex to 0 at the end re-enters this
        /// handler, which returns here, so the list always returns to the prompt after each choice.
        /// </summary>
        private void GDALBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (GDALBox.SelectedIndex == 0) return;

            OpenFileDialog d = new OpenFileDialog();

            if (UriTxt.Text.Length > 0)
            {
                try
                {
                    // GetDirectoryName throws on a malformed path, so the dialog falls back to
                    // c:\.
                    d.InitialDirectory = System.IO.Path.GetDirectoryName(UriTxt.Text);
                }
                catch
                {
                    d.InitialDirectory = "c:\\";
                }
            }
            else
            {
                d.InitialDirectory = "c:\\";
            }

            d.Filter = "geoTiff files (*.tif)|*.tif|All files (*.*)|*.*";
            d.FilterIndex = 1;
            d.RestoreDirectory = true;

            try
            {
                if (d.FileName != null)
                {
                    // The previous run is stopped before the dialog opens, so cancelling the
                    // dialog still leaves nothing running.
                    DestroyExecutingProcess();

                    switch (GDALBox.SelectedIndex)
                    {
                        case 1:

                            if (d.ShowDialog() == DialogResult.OK)
                            {
                                UriTxt.Text = d.FileName;
                                GDALInfo();
                            }

                            break;

                        case 2:

                            if (d.ShowDialog() == DialogResult.OK)
                            {
                                UriTxt.Text = d.FileName;
                                GDAL2Tiles();
                            }

                            break;

                        case 3:
                            // Lets pending window messages be processed before the command starts.
                            Application.DoEvents();

                            RunCmdLineProcess("CMD.EXE", " /c DIR C:\\", "", true, true);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }

            GDALBox.SelectedIndex = 0;

        }

        /// <summary>
        /// Makes the map's folder the current directory so gdalinfo receives only the file name.
        /// With strGDALPath C:\G\bin and map D:\m\a.tif, the arguments become: /c
        /// ""C:\G\bin\gdalinfo.exe" "a.tif"
        /// </summary>
        private void GDALInfo()
        {
            string curDir = System.IO.Directory.GetCurrentDirectory();
            System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(UriTxt.Text));

            string command = " /c \"" + "\"" + strGDALPath + "\\gdalinfo.exe" + "\"";
            command += " " + "\"" + System.IO.Path.GetFileName(UriTxt.Text) + "\"";

            try
            {
                RunCmdLineProcess("CMD.EXE", command, System.IO.Directory.GetCurrentDirectory(), true, true);
            }
            catch
            {
            }
            // This runs right after the process starts, not when it ends. RunCmdLineProcess does
            // not wait, and the child's directory was fixed at start.
            System.IO.Directory.SetCurrentDirectory(curDir);
        }

        /// <summary>
        /// Runs the OSGeo4W launcher in the parent of strGDALPath with gdal2tiles, a raster
        /// profile, source SRS EPSG:3857 and forced KML. It passes the full map path. For C:\G\bin
        /// and D:\m\a.tif, the arguments become: /c ""C:\G\bin\..\OSGeo4W" gdal2tiles
        /// "--profile=raster" "--s_srs=epsg:3857" "--force-kml" "D:\m\a.tif"" The extra first and
        /// last quotes form the outer pair that CMD /c removes.
        /// </summary>
        private void GDAL2Tiles()
        {
            string curDir = System.IO.Directory.GetCurrentDirectory();

            System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(UriTxt.Text));

            string command = " gdal2tiles " + "\"--profile=raster\"" + " " + "\"--s_srs=epsg:3857\"" + " " + "\"--force-kml\"";

            string fileProcess = "/c " + "\"" + "\"" + strGDALPath + "\\..\\OSGeo4W" + "\"";
            fileProcess += command;
            fileProcess += " " + "\"" + UriTxt.Text + "\"" + "\"";

            try
            {
                RunCmdLineProcess("CMD.EXE", fileProcess
                , "", true, true);
            }
            catch
            {
            }

            System.IO.Directory.SetCurrentDirectory(curDir);
        }

        /// <summary>
        /// Throws on a null or blank executable name. The working directory is checked only when it
        /// is non-empty and is never set on ProcessStartInfo, so the child inherits the current
        /// directory, which is why callers change it. The process starts without a shell or window,
        /// output is redirected as requested, and the process is handed to rtb.Init. It returns
        /// without waiting for exit.
        /// </summary>
        private Process RunCmdLineProcess(string executableName, string arguments, string workingDirectory, bool bRedirectOut = true, bool bRedirectErr = true)
        {
            executableName = executableName == null ? String.Empty : executableName.Trim();
            if (executableName.Length <= 0)
            {
                throw new ArgumentException("Unable to start process - executableName was not supplied.");
            }

            if (!string.IsNullOrEmpty(workingDirectory) && !Directory.Exists(workingDirectory))
            {
                throw new DirectoryNotFoundException("RunCmdLineProcessForSynchronousRead: Supplied working directory does not exist");
            }

            // Mono splits Arguments by Unix shell rules; as one single-quoted word the line reaches
            // CMD.EXE unsplit, as Windows hands it on.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                arguments = "'" + arguments.Replace("'", "'\\''") + "'";

            ProcessStartInfo processStartInfo = new ProcessStartInfo(executableName, arguments);
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = bRedirectOut;
            processStartInfo.RedirectStandardError = bRedirectErr;
            processStartInfo.CreateNoWindow = true;

            runningProcess = Process.Start(processStartInfo);

            this.rtb.Init(runningProcess);

            return runningProcess;
        }

        /// <summary>
        /// Hides the caret again each time the output box gains focus.
        /// </summary>
        private void rtb_GotFocus(object sender, EventArgs e)
        {
            HideCaret(this.rtb.Handle);
        }

        /// <summary>
        /// Hides the caret again each time the map path box gains focus.
        /// </summary>
        private void UriTxt_GotFocus(object sender, EventArgs e)
        {
            HideCaret(UriTxt.Handle);
        }
    }
}
