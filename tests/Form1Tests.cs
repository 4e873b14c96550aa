/*
 * Tests Form1 by reaching its private fields and methods through reflection and pumping its
 * messages on the test thread. Start shows a form and pumps once, and WaitFor keeps pumping so
 * console lines queued with BeginInvoke get appended. A modal box would block PerformClick or a
 * call, so Answer closes such boxes from a timer whose ticks run inside the modal loop. OnMap
 * makes a map with the stub tools and points the form at it. The registry helpers save and restore
 * the error-reporting value the form changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace OSGeo4WInterface.Tests
{
    public class Form1Tests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Resolved four levels up from the test output folder, so it depends on where the build
        /// places its binaries.
        /// </summary>
        static readonly string StubsBin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/OSGeo4W/bin"));

        static T Field<T>(object target, string name, Type type = null)
        {
            // With NonPublic | Instance, GetField finds only fields declared on the type itself,
            // not private fields of its base classes.
            return (T)(type ?? target.GetType()).GetField(name, Private).GetValue(target);
        }

        static object Call(Form1 form, string method, params object[] args)
        {
            return typeof(Form1).GetMethod(method, Private).Invoke(form, args);
        }

        static void WaitFor(Func<bool> done)
        {
            // Gives up silently after 600 tries of 100 ms, about a minute; the asserts that follow
            // then report the failure.
            for (int i = 0; i < 600 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
        }

        // Answers each modal box from a UI-thread timer: a dialog through `answer`, a message box by
        // closing it, its text kept in `messages`.
        static System.Windows.Forms.Timer Answer(List<string> messages, Action<CommonDialog, Form> answer = null)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The list is copied first because closing a box changes OpenForms while it is
                // being enumerated.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1) && f.Visible).ToList())
                {
                    // A common dialog's form carries an owner field pointing back to the dialog; a
                    // message box form has none and keeps its text in msgbox_text.
                    var owner = box.GetType().GetField("owner", Private);
                    if (owner != null)
                        answer((CommonDialog)owner.GetValue(box), box);
                    else
                    {
                        messages.Add(Field<string>(box, "msgbox_text"));
                        // Setting DialogResult on a modal form closes it and lets the blocked call
                        // return.
                        box.DialogResult = DialogResult.OK;
                    }
                }
            };
            timer.Start();
            return timer;
        }

        static Form1 Start()
        {
            var form = new Form1();
            form.Show();
            Application.DoEvents();
            return form;
        }

        // Runs a function of Form1 on a small GeoTIFF made in a new folder whose name has a blank, as if
        // the map had been picked with the tools in stubs/OSGeo4W/bin; `check` gets the form and the folder.
        static void OnMap(string function, Action<Form1, string> check)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + " maps");
            Directory.CreateDirectory(folder);
            string map = Path.Combine(folder, "map.tif");
            // The path is quoted because the folder name has a blank; waiting for exit makes sure
            // the file exists before the form reads it.
            Process.Start("gdal_create", "-of GTiff -outsize 8 8 -bands 1 -a_srs EPSG:3857 -a_ullr 0 80 80 0 \"" + map + "\"").WaitForExit();
            try
            {
                using (var form = Start())
                {
                    // Setting the tool folder directly skips the folder-picking step.
                    typeof(Form1).GetField("strGDALPath", Private).SetValue(form, StubsBin);
                    Field<TextBox>(form, "UriTxt").Text = map;
                    Call(form, function);
                    check(form, folder);
                    form.Close();
                }
            }
            finally
            {
                // Runs even when check throws, removing the map and anything the tool wrote beside
                // it.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void StartsWithFindButtonWhenNoInstallIsKnown()
        {
            using (var form = Start())
            {
                Assert.True(Field<Button>(form, "ButtonGDALFind").Visible);
                Assert.False(Field<ComboBox>(form, "GDALBox").Visible);
                form.Close();
            }
        }

        [Fact]
        public void KnownInstallStartsWithTheFunctionList()
        {
            // According to the asserts, this folder existing at startup is enough for the form to
            // show the list with bin as the tool folder.
            string install = @"C:\Program Files\QGIS Valmiera";
            Directory.CreateDirectory(install);
            try
            {
                using (var form = Start())
                {
                    Assert.True(Field<ComboBox>(form, "GDALBox").Visible);
                    Assert.Equal(0, Field<ComboBox>(form, "GDALBox").SelectedIndex);
                    Assert.Equal(install + @"\bin", Field<string>(form, "strGDALPath"));
                    form.Close();
                }
            }
            finally
            {
                // Non-recursive, so it succeeds only if the folder is still empty.
                Directory.Delete(install);
            }
        }

        [Fact]
        public void FindOSGeo4WTakesOnlyAFolderHoldingGdalinfo()
        {
            using (var form = Start())
            {
                var find = Field<Button>(form, "ButtonGDALFind");
                var messages = new List<string>();
                string pick = null;
                var timer = Answer(messages, (dialog, box) =>
                {
                    ((FolderBrowserDialog)dialog).SelectedPath = pick;
                    // A null pick stands for the user cancelling the dialog.
                    box.DialogResult = pick == null ? DialogResult.Cancel : DialogResult.OK;
                });

                // On cancel nothing changes and no message appears.
                find.PerformClick();
                Assert.True(find.Visible);
                Assert.Empty(messages);

                // The parent of the stub bin folder holds no gdalinfo, so it is refused with a
                // message and the button stays.
                pick = Path.GetDirectoryName(StubsBin);
                find.PerformClick();
                Assert.Equal(new[] { "GDAL executables not found!" }, messages);
                Assert.True(find.Visible);

                pick = StubsBin;
                find.PerformClick();
                // The timer is stopped so it cannot touch later boxes.
                timer.Stop();
                Assert.False(find.Visible);
                Assert.True(Field<ComboBox>(form, "GDALBox").Visible);
                Assert.Equal(StubsBin, Field<string>(form, "strGDALPath"));
                form.Close();
            }
        }

        [Fact]
        public void InterfaceTestListsTheRootFolder()
        {
            using (var form = Start())
            {
                var list = Field<ComboBox>(form, "GDALBox");
                var console = Field<TextBox>(form, "rtb");
                var messages = new List<string>();
                var timer = Answer(messages);
                // Index 3 runs the interface test; the form then sets the list back to 0.
                list.SelectedIndex = 3;
                // Dir(s) is on the summary line that ends a dir listing, so the whole listing has
                // arrived.
                WaitFor(() => console.Text.Contains("Dir(s)"));
                timer.Stop();
                Assert.Empty(messages);
                Assert.Contains("Directory of /", console.Text);
                Assert.Contains("<DIR>          etc", console.Text);
                Assert.Equal(0, list.SelectedIndex);
                form.Close();
            }
        }

        [Fact]
        public void GdalinfoReportsOnThePickedMap()
        {
            // Used to check that running gdalinfo leaves the current directory unchanged.
            string before = Directory.GetCurrentDirectory();
            OnMap("GDALInfo", (form, folder) =>
            {
                var console = Field<TextBox>(form, "rtb");
                WaitFor(() => console.Text.Contains("Size is"));
                Assert.Contains("Driver: GTiff/GeoTIFF", console.Text);
                Assert.Contains("Size is 8, 8", console.Text);
                Assert.Equal(before, Directory.GetCurrentDirectory());
            });
        }

        [Fact]
        public void Gdal2TilesWritesTheSuperoverlayBesideTheMap()
        {
            OnMap("GDAL2Tiles", (form, folder) =>
            {
                // The tiles are written by a separate process, so the test waits for it to finish
                // before looking for the file.
                Field<Process>(form, "runningProcess").WaitForExit();
                Assert.True(File.Exists(Path.Combine(folder, "map", "doc.kml")));
            });
        }

        const string Wer = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting";

        // Each access opens and closes the key: Mono keeps an open key's values apart from Form1's until it is closed.
        static object DontShowUI()
        {
            // CreateSubKey creates the key if it is missing and opens it for writing.
            using (var key = Registry.CurrentUser.CreateSubKey(Wer))
                return key.GetValue("DontShowUI");
        }

        static void SetDontShowUI(object value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Wer))
            {
                if (value == null)
                    key.DeleteValue("DontShowUI", false);
                else
                    key.SetValue("DontShowUI", value);
            }
        }

        [Fact]
        public void ClosingStopsTheToolAndPutsDontShowUIBack()
        {
            // A null result means the value was absent; the finally block then deletes it again.
            object old = DontShowUI();
            try
            {
                SetDontShowUI(1);
                var form = Start();
                // The form sets the value to 0 while it is open and puts the earlier 1 back when
                // it closes.
                Assert.Equal(0, DontShowUI());
                int tool = ((Process)Call(form, "RunCmdLineProcess", "CMD.EXE", "/c sleep 60", "", true, true)).Id;
                form.Close();
                Assert.Equal(1, DontShowUI());
                // On Linux /proc holds a folder for each live process id; it vanishing shows that
                // closing the form ended the tool.
                WaitFor(() => !Directory.Exists("/proc/" + tool));
                Assert.False(Directory.Exists("/proc/" + tool));
            }
            finally
            {
                SetDontShowUI(old);
            }
        }
    }
}
