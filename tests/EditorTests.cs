/*
 * Drives the standalone method editor end to end: startup and logon through
 * AcquityMethodEditor.Main or its constructor, credentials stored in the current user's registry,
 * and EditorForm2's New, Open, Save, Print and unsaved-caption handling. Each Modal's callback
 * fills in, clicks or closes every form that appears, and its Seen list records those forms by
 * type name or message text. The constructor and Dispose reset the shared statics, the registry
 * credentials, the security-mode variable and any open forms, so each test starts alike. The
 * assembly attribute in LibraryTests keeps these tests from running in parallel over that shared
 * state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using AAOLib;
using AcqMethodSvrLib;
using AxInstrumentEditorControlEDITMGRLib;
using Microsoft.Win32;
using Talrelor.ACQUITY;
using VendorAppMethodSvr;
using Xunit;

namespace Tests
{
    public class EditorTests : IDisposable
    {
        /// <summary>
        /// The method placed in the editor and expected back, unchanged, after each save and open
        /// round trip.
        /// </summary>
        private const string method = "<InstrumentMethod><RunTime>2.5</RunTime><Channel><Name>UV 254 nm</Name><Format>2D</Format><Units>AU</Units><SamplingRate>20</SamplingRate></Channel></InstrumentMethod>";
        /// <summary>
        /// Domain and user joined by a backslash; the same text serves as the registry value name,
        /// appears in the logon dialog and is passed to Logon.
        /// </summary>
        private static readonly string user = Environment.UserDomainName + "\\" + Environment.UserName;
        /// <summary>
        /// Tests write .dam files here and then refer to them by bare file name in the dialogs and
        /// in LoadAnalystMethod.
        /// </summary>
        private static readonly string methods = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Projects", "Default", "Acquisition Methods");

        public EditorTests()
        {
            Directory.CreateDirectory(methods);
            AAORegManager.ClearCredentials();
            // Both private statics outlive a test, so a previous logon handle or cancel flag would
            // otherwise change how the next test starts.
            SetLogon("AAOHandle", string.Empty);
            SetLogon("isCanceled", false);
            // Empties the call log, so that Find("Logon") sees only this test's calls.
            AnalystAccessObjectClass.Calls.Clear();
        }

        public void Dispose()
        {
            // Setting the variable to null removes it, so later tests run outside mode 2.
            Environment.SetEnvironmentVariable("AAO_SECURITY_MODE", null);
            AAORegManager.ClearCredentials();
            // The open forms are copied first, because disposing a form removes it from
            // Application.OpenForms while the loop runs.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
        }

        private static void SetLogon(string field, object value)
        {
            // A misspelled field name makes GetField return null and SetValue throw, so the test
            // fails rather than skipping the reset.
            typeof(AcquityMethodEditor).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        internal static void StoreCredentials(string userKey, string password)
        {
            // CreateSubKey opens the key or creates it; LastUser is set to the same name, so the
            // stored password belongs to the remembered last user.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Talrelor\ACQUITY\AAO\Credentials"))
            {
                key.SetValue(userKey, password);
                key.SetValue("LastUser", userKey);
            }
        }

        private static object[] LastLogon()
        {
            // Each recorded Logon call is an argument array, with index 1 holding the user text
            // and index 2 the editor GUID. Last throws when no Logon was recorded.
            return AnalystAccessObjectClass.Calls.Find("Logon").Last();
        }

        private static EditorForm2 ShowEditor()
        {
            // Show is not modal, so a test can call handlers such as OnFileOpen directly
            // afterwards.
            EditorForm2 form = new EditorForm2(new AnalystAccessObjectClass(), "{editor}");
            form.Show();
            return form;
        }

        private static AxInstrumentEditorControlEditMgr Editor(Form form)
        {
            return form.Controls.OfType<AxInstrumentEditorControlEditMgr>().First();
        }

        /// <summary>
        /// Answers the open or save dialog with the file, and every message box with OK or No.
        /// </summary>
        private static Modal Answering(string fileName)
        {
            return new Modal(form =>
            {
                if (form.Text == "Open" || form.Text == "Save As") Modal.ChooseFile(form, fileName);
                else if (form.GetType().Name == "MessageBoxForm") form.Close();
            });
        }

        [Fact]
        public void StartWithClearCredentialsRemovesThemBeforeLogon()
        {
            StoreCredentials(user, "secret");
            // The callback closes the editor as soon as it appears, which lets Main return.
            using (new Modal(form => { if (form is EditorForm2) form.Close(); }))
                AcquityMethodEditor.Main(new[] { "/ClearCredentials" });
            // Clearing happens before logon, so this user's password reads back empty and this
            // user is no longer the last one.
            Assert.Equal(string.Empty, AAORegManager.GetPass(Environment.UserDomainName, Environment.UserName));
            Assert.False(AAORegManager.IsLastUserCurrentUser);
        }

        [Fact]
        public void LogonOutsideMode2UsesEmptyCredentialsAndOpensTheEditor()
        {
            StoreCredentials(user, "secret");
            using (Modal modal = new Modal(form => { if (form is EditorForm2) form.Close(); }))
            {
                AcquityMethodEditor.Main(new string[0]);
                Assert.Equal(new[] { "EditorForm2" }, modal.Seen);
            }
            // The stored password is ignored outside mode 2: the user argument is an empty domain
            // and an empty name joined by a backslash.
            Assert.Equal("\\", LastLogon()[1]);
            Assert.Equal(AcquityMethodEditor.editorGUID, LastLogon()[2]);
        }

        [Fact]
        public void LogonInMode2UsesTheLastUsersStoredCredentials()
        {
            Environment.SetEnvironmentVariable("AAO_SECURITY_MODE", "2");
            StoreCredentials(user, "secret");
            using (Modal modal = new Modal(form => form.Close()))
            {
                // With credentials stored for the last user, the constructor logs on without
                // showing any form.
                new AcquityMethodEditor();
                Assert.Empty(modal.Seen);
            }
            Assert.Equal(user, LastLogon()[1]);
        }

        [Fact]
        public void LogonInMode2AsksAgainAfterARefusedPassword()
        {
            Environment.SetEnvironmentVariable("AAO_SECURITY_MODE", "2");
            string[] passwords = { string.Empty, "secret" };
            int showing = 0;
            using (Modal modal = new Modal(form =>
            {
                // Any form other than the logon dialog is the refusal message, which is dismissed
                // through its accept button.
                if (!(form is LogonFormIM))
                {
                    form.AcceptButton.PerformClick();
                    return;
                }
                Assert.Equal(user, form.Controls.Find("lbl_cred", true)[0].Text);
                TextBox password = (TextBox)form.Controls.Find("passwordText", true)[0];
                password.Text = passwords[showing++];
                // OnKeyUp is protected, so it is invoked through reflection to submit the dialog
                // as if Return had been pressed.
                typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(password, new object[] { new KeyEventArgs(Keys.Return) });
            }))
            {
                new AcquityMethodEditor();
                Assert.Equal(new[] { "LogonFormIM", "Please retry with a valid Username/Password/Domain Name.", "LogonFormIM" }, modal.Seen);
            }
            // Only one of the two submissions reached Logon, and that call carried the current
            // user.
            Assert.Single(AnalystAccessObjectClass.Calls.Find("Logon"));
            Assert.Equal(user, LastLogon()[1]);
        }

        [Fact]
        public void CancelOfTheLogonDialogEndsWithoutTheEditor()
        {
            Environment.SetEnvironmentVariable("AAO_SECURITY_MODE", "2");
            using (Modal modal = new Modal(form =>
            {
                // Cancel in the logon dialog ends Main without EditorForm2 ever appearing and
                // without any Logon call.
                if (form is LogonFormIM) Modal.Click(form, "cancelButton");
                else form.Close();
            }))
            {
                AcquityMethodEditor.Main(new string[0]);
                Assert.Equal(new[] { "LogonFormIM" }, modal.Seen);
            }
            Assert.Empty(AnalystAccessObjectClass.Calls.Find("Logon"));
        }

        [Fact]
        public void NewMethodIsUntitled()
        {
            EditorForm2 form = ShowEditor();
            Editor(form).Method = method;
            form.OnFileNew(null, null);
            Assert.Equal("Talrelor Method Editor - Untitled", form.Text);
            Assert.Contains("<RunTime>1.0</RunTime>", Editor(form).Method);
        }

        [Fact]
        public void OpenReadsDamsThroughTheAccessObjectAndOtherFilesAsText()
        {
            // Empty.dam and Gradient.DAM start empty, Raw.method holds plain method text, and
            // Broken.dam holds text that is not a method.
            File.WriteAllText(Path.Combine(methods, "Empty.dam"), string.Empty);
            File.WriteAllText(Path.Combine(methods, "Gradient.DAM"), string.Empty);
            File.WriteAllText(Path.Combine(methods, "Raw.method"), "<InstrumentMethod><RunTime>7</RunTime></InstrumentMethod>");
            File.WriteAllText(Path.Combine(methods, "Broken.dam"), "not a method");
            EditorForm2 form = ShowEditor();
            Editor(form).Method = method;
            // SaveXml writes into the existing file without a dialog, and New then clears the
            // editor, so the open below must bring the method back from the file.
            form.SaveXml(Path.Combine(methods, "Gradient.DAM"));
            form.OnFileNew(null, null);

            using (Answering("Gradient.DAM")) form.OnFileOpen(null, null);
            Assert.Equal(method, Editor(form).Method);
            // The caption takes the file name without its extension.
            Assert.Equal("Talrelor Method Editor - Gradient", form.Text);

            // A .dam that cannot be read is reported and changes neither the method nor the caption.
            using (Modal modal = Answering("Broken.dam"))
            {
                form.OnFileOpen(null, null);
                Assert.StartsWith("The method could not be opened: ", modal.Seen.Last());
            }
            Assert.Equal(method, Editor(form).Method);
            Assert.Equal("Talrelor Method Editor - Gradient", form.Text);

            // A raw method names no .dam: the caption is Untitled, so Save cannot write it into Gradient.
            using (Answering("Raw.method")) form.OnFileOpen(null, null);
            Assert.Equal("<InstrumentMethod><RunTime>7</RunTime></InstrumentMethod>", Editor(form).Method);
            Assert.Equal("Talrelor Method Editor - Untitled", form.Text);

            using (Answering("Empty.dam")) form.OnFileOpen(null, null);
            // An empty .dam opens as the default method.
            Assert.Contains("<RunTime>1.0</RunTime>", Editor(form).Method);
        }

        [Fact]
        public void SaveStoresTheMethodInAnExistingDamOnly()
        {
            File.WriteAllText(Path.Combine(methods, "Isocratic.dam"), string.Empty);
            EditorForm2 form = ShowEditor();
            Editor(form).Method = method;
            using (Modal modal = Answering("Isocratic.dam"))
            {
                // With no file name yet, Save goes through the Save As dialog, which picks
                // Isocratic.dam.
                form.OnFileSave(null, null);
                // Saving to a .dam that does not exist is refused with a message and creates no
                // file.
                form.SaveXml(Path.Combine(methods, "Missing.dam"));
                Assert.Equal(new[] { "EditorForm2", "Save As", "Please select an existing Data Acquisition Method" }, modal.Seen);
            }
            Assert.False(File.Exists(Path.Combine(methods, "Missing.dam")));
            Assert.Equal("Talrelor Method Editor - Isocratic", form.Text);

            AnalystAccessObjectClass aao = new AnalystAccessObjectClass();
            // A fresh access object reads the file back, so the checks see only what the save
            // wrote.
            AcqMethod saved = (AcqMethod)aao.LoadAnalystMethod("", "Isocratic.dam");
            VendorAppMethod part = (VendorAppMethod)aao.FindSWAppMethodObject("", saved, AcquityMethodEditor.driverGUID);
            // The hidden data holds the editor's XML byte for byte as ASCII, while MethodData
            // holds a converted form that lists parameters such as RunTime.
            Assert.Equal(method, Encoding.ASCII.GetString((byte[])part.HiddenMethodData));
            Assert.Contains("<Parameter name=\"RunTime\" value=\"2.5\" />", Encoding.ASCII.GetString((byte[])part.MethodData));
            Assert.Contains("InjectionVolumeRange=\"29999.9 0 10\"", File.ReadAllText(Path.Combine(methods, "Isocratic.dam")));

            // Without the stylesheet nothing is written, the failure is shown and the caption stays unsaved.
            string stylesheet = Path.Combine(AcquitySettings.HTMLDirectory, "ACQ-AAO", "FieldDefToAcqMethod.xslt");
            string written = File.ReadAllText(Path.Combine(methods, "Isocratic.dam"));
            // Moving the stylesheet aside makes the next save fail; the finally block restores it
            // even when an assertion throws, so later tests still find it.
            File.Move(stylesheet, stylesheet + ".away");
            try
            {
                // The form already has a file name, so no file dialog is expected and only the
                // error box gets closed.
                using (Modal modal = Answering(null))
                {
                    form.OnFileSave(null, null);
                    Assert.StartsWith("The method could not be saved: ", modal.Seen.Last());
                }
            }
            finally
            {
                File.Move(stylesheet + ".away", stylesheet);
            }
            Assert.Equal(written, File.ReadAllText(Path.Combine(methods, "Isocratic.dam")));
            Assert.Equal("Talrelor Method Editor - Isocratic*", form.Text);
        }

        [Fact]
        public void PrintPrintsAllOfALongMethodOverSeveralPages()
        {
            // The printed PDF is looked for under HOME/PDF; the count taken first lets the test
            // pick out only files created afterwards.
            string pdfs = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            Directory.CreateDirectory(pdfs);
            int before = Directory.GetFiles(pdfs).Length;
            EditorForm2 form = ShowEditor();
            // The 150 Step elements, numbered 1 to 150, make a method that is too long for one
            // page.
            Editor(form).Method = "<InstrumentMethod>" + string.Concat(Enumerable.Range(1, 150).Select(i => "<Step>" + i + "</Step>")) + "</InstrumentMethod>";
            using (Modal modal = new Modal(dialog => { if (dialog.Text == "Print") Modal.Click(dialog, "OK"); }))
                form.OnFilePrint(null, null);

            string pdf = null;
            // The PDF appears only after OnFilePrint returns, so the folder is polled up to 100
            // times at 200 ms intervals, about 20 seconds in all.
            for (int i = 0; i < 100 && pdf == null; i++, System.Threading.Thread.Sleep(200))
                pdf = Directory.GetFiles(pdfs).OrderBy(File.GetLastWriteTime).Skip(before).LastOrDefault();
            Assert.NotNull(pdf);
            System.Threading.Thread.Sleep(500);
            string text = Run("pdftotext", "\"" + pdf + "\" -");
            // The trailing newline keeps "Step: 1" from also matching "Step: 10" or "Step: 150".
            Assert.Contains("Step: 1\n", text);
            Assert.Contains("Step: 150\n", text);
            // Removing the six characters of "Pages:" leaves the page count, which must be more
            // than one.
            Assert.True(int.Parse(Run("pdfinfo", "\"" + pdf + "\"").Split('\n').First(l => l.StartsWith("Pages:")).Substring(6).Trim()) > 1);
        }

        private static string Run(string program, string arguments)
        {
            // Output can only be redirected with UseShellExecute off, and ReadToEnd returns once
            // the program closes its output.
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
                return process.StandardOutput.ReadToEnd();
        }

        [Fact]
        public void UnsavedEditsMarkTheCaptionAndAreOfferedForSaving()
        {
            EditorForm2 form = ShowEditor();
            Editor(form).Method = method;
            // Messages are pumped for 700 ms before the caption is read; after an assigned method
            // the caption carries no asterisk.
            Modal.Pump(700);
            Assert.Equal("Talrelor Method Editor - Untitled", form.Text);

            ((TextBox)Editor(form).Controls[0]).AppendText(" ");
            Modal.Pump(700);
            Assert.Equal("Talrelor Method Editor - Untitled*", form.Text);

            using (Modal modal = new Modal(box => { if (box.GetType().Name == "MessageBoxForm") box.Close(); }))
            {
                // OnDeactivate is protected, so it is invoked through reflection. Losing focus
                // with unsaved edits asks to save once, and Exit from the first menu asks again.
                typeof(Form).GetMethod("OnDeactivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { EventArgs.Empty });
                form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First().DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "Exit").PerformClick();
                // DoEvents handles the messages queued by the Exit click before Seen is checked.
                Application.DoEvents();
                Assert.Equal(new[] { "EditorForm2", "Do you want to save the changes?", "Do you want to save the changes?" }, modal.Seen);
            }
        }
    }
}
