/*
 * A Windows Forms window hosting an ActiveX instrument method editor, with File menu commands to
 * create, open, save and print methods through the access object and session handle received from
 * the logon step. Opening a .dam loads it through the access object and puts the editor's hidden
 * copy back into the control, while any other file is read as plain text. Saving needs an existing
 * .dam in the current project folder: the method is printed as analyst XML, run through an XSLT
 * stylesheet, and stored with the raw editor text in the method's vendor part. currentFile holds
 * the caption's method name and doubles as save state, where a trailing "*" marks unsaved edits
 * and "Untitled" sends Save to Save As.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.IO;
using System.Text;
using System.Data;
using System.Drawing;
using AAOLib;
using AcqMethodSvrLib;
using VendorAppMethodSvr;
using Talrelor.ACQUITY;

namespace Talrelor.ACQUITY
{
    public class EditorForm2 : Form
    {
        //Internal variables
        private string baseCaption;
        /// <summary>
        /// Method name shown in the caption, set only through SetFormCaption. OnFileSave builds the
        /// save path from it.
        /// </summary>
        private string currentFile = string.Empty;
        /// <summary>
        /// Refreshed by each GetAnalystProject call; OnFileSave joins it with currentFile.
        /// </summary>
        private string methodDirectory;
        private string damFilter = "Data Acquisition Method files (*.dam)|*.dam";
        private string damMethodFilter = "Data Acquisition Method files (*.dam)|*.dam|Talrelor method files (*.method)|*.method|All files (*.*)|*.*";
        private string methodUntitled = "Untitled";
        private string AAOHandle = string.Empty;

        /// <summary>
        /// A second editor-system instance, used only to render methods: as text for printing and
        /// as analyst XML for saving.
        /// </summary>
        InstrumentSystemClient printer = null;

        //constants
        private const float injectionVolumeMax = 29999.9f;
        /// <summary>
        /// Passed to SetInjectionVolumeRange on every save, in max, min, default order.
        /// </summary>
        private const float injectionVolumeMin = 0f;
        private const float injectionVolumeDefault = 10f;

        //access points
        private AAOLib.AnalystAccessObjectClass AAO;

        //controls
        private AxInstrumentEditorControlEDITMGRLib.AxInstrumentEditorControlEditMgr axInstrumentEditorControlEditMgr1;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem newMethodToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openMethodToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem saveMethodToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveMethodAsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem printToolStripMenuItem;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public EditorForm2(AAOLib.AnalystAccessObjectClass aao, string aaoHandle)
        {
            InitializeComponent();
            AAO = aao;
            AAOHandle = aaoHandle;
            // Captured after InitializeComponent sets the designer title, so every caption is that
            // title plus " - " and the method name.
            baseCaption = this.Text;

            Utilities.DemandLoad();
            
            string initializeString = "<Options><RunTimeInMethod>true</RunTimeInMethod><HideAdditionalDataTabs>true</HideAdditionalDataTabs></Options>";
            // Keeps run time in the method and hides the extra data tabs. The control is
            // initialized here, before the Load handler shows it.
            this.axInstrumentEditorControlEditMgr1.Initialize(initializeString);

            printer = new InstrumentSystemClient();
            // Initialize the ACQUITY UPLC ISC prior to any attempts to invoke it.
            string printerInitializeString = "<Options><RunTimeInMethod>true</RunTimeInMethod><HideAdditionalDataTabs>true</HideAdditionalDataTabs></Options>";
            printer.Initialize(printerInitializeString);

            // Starts the 500 ms polling that marks unsaved edits in the caption.
            timer1.Start();
        }

        private void EditorForm_Load(object sender, EventArgs e)
        {
            this.axInstrumentEditorControlEditMgr1.Show(null);
            axInstrumentEditorControlEditMgr1.Focus();
            SetFormCaption(this.methodUntitled);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Appends "*" only once, since after the first tick the name already holds one; for
            // example, "Gradient" becomes "Gradient*".
            if (this.axInstrumentEditorControlEditMgr1.Modified && currentFile.IndexOf("*") == -1)
            {
                this.SetFormCaption(this.currentFile + "*");
            }            
        }

        private void EditorForm_Deactivate(object sender, EventArgs e)
        {
            // Stopping here ends the "*" polling. The save prompt below appears each time the
            // window loses focus while the control reports changes.
            timer1.Stop();
            if (this.axInstrumentEditorControlEditMgr1.Modified)
            {
                if (AcquityMessageBox.Show("Do you want to save the changes?", "Save Changes", MessageBoxButtons.YesNo, AcquityMessageBox.MessageType.Question) == DialogResult.Yes) this.OnFileSave(null, null);
            }
        }

        public void OnFileNew(object sender, EventArgs e)
        {
            axInstrumentEditorControlEditMgr1.NewMethod();
            this.SetFormCaption(this.methodUntitled);
        }

        public void OnFileOpen(object sender, EventArgs e)
        {
            string method = string.Empty;
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // Calling GetAnalystProject also makes that project current in the access object,
            // which OpenMethod relies on to find the bare file name.
            openFileDialog.InitialDirectory = GetAnalystProject();
            openFileDialog.Filter = this.damMethodFilter;
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                // Paths are parsed at backslashes; a dialog off Windows returns them with "/".
                openFileDialog.FileName = openFileDialog.FileName.Replace(Path.DirectorySeparatorChar, '\\');
                // Text after the last dot, so "C:\M\Run.1.dam" gives "dam". A name with no dot
                // yields the whole path, which takes the plain-text branch.
                string fileExtension = openFileDialog.FileName.Substring(openFileDialog.FileName.LastIndexOf(".") + 1);
                // The comparison ignores case, so "A.DAM" is opened as a .dam too.
                if(fileExtension.ToLower() == "dam")
                {
                    // For the same path, fullFileName is "Run.1.dam" and fileName is "Run.1"; only
                    // the bare name reaches OpenMethod.
                    string fullFileName = openFileDialog.FileName.Substring(openFileDialog.FileName.LastIndexOf("\\") + 1);
                    string fileName = fullFileName.Substring(0,fullFileName.LastIndexOf("."));
                    method = OpenMethod(fullFileName);
                    // A .dam that cannot be read leaves the editor and its caption as they were.
                    if (method == null) return;
                    this.SetFormCaption(fileName);
                }
                else
                {
                    method = File.ReadAllText(openFileDialog.FileName);
                    // A non-.dam file names no .dam, so a later Save goes through Save As.
                    this.SetFormCaption(this.methodUntitled);
                }
                // Empty content, from an empty file or a .dam with no hidden data, starts a new
                // method instead of assigning empty text to the control.
                if(string.IsNullOrEmpty(method))
                {
                    axInstrumentEditorControlEditMgr1.NewMethod();
                }
                else
                {
                    axInstrumentEditorControlEditMgr1.Method = method;
                }
            }

        }

        public void OnFileSave(object sender, EventArgs e)
        {
            // StartsWith also catches "Untitled*", so an edited untitled method still goes to Save
            // As.
            if (currentFile.StartsWith(methodUntitled))
            {
                this.OnFileSaveAs(null,null);
            }
            else
            {
                // The "*" is a placeholder that SaveXml strips, so a currentFile of "Gradient" or
                // "Gradient*" both become methodDirectory\Gradient.dam.
                this.SaveXml(methodDirectory + "\\" + currentFile + "*.dam");
            }
        }

        public void OnFileSaveAs(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.InitialDirectory = GetAnalystProject();
            saveFileDialog.Filter = this.damFilter;
            // No overwrite prompt, because SaveXml accepts only files that already exist, so
            // choosing one is the normal case.
            saveFileDialog.OverwritePrompt = false;
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                this.SaveXml(saveFileDialog.FileName);
            }
        }

        public void SaveXml(string fileName)
        {
            fileName = fileName.Replace(Path.DirectorySeparatorChar, '\\');
            // Removes every "*", both the one OnFileSave adds and the timer's marker carried in
            // currentFile.
            if (fileName.Contains("*"))
            {
                fileName = fileName.Replace("*", "");
            }
            // SaveMethod writes the bare file name in the current project, so a .dam elsewhere is
            // refused too.
            if(!File.Exists(fileName) || string.Compare(fileName.Substring(0, fileName.LastIndexOf("\\")), GetAnalystProject().Replace(Path.DirectorySeparatorChar, '\\'), true) != 0)
            {
                MessageBox.Show("Please select an existing Data Acquisition Method");
            }
            else
            {
                // For "...\Acquisition Methods\Gradient.dam", the caption becomes "Gradient" and
                // SaveMethod gets "Gradient.dam". The caption is set before saving, and SaveMethod
                // re-adds "*" if the save fails.
                string parentFileName = fileName.Substring(fileName.LastIndexOf("\\") + 1);
                parentFileName = parentFileName.Substring(0, parentFileName.LastIndexOf("."));
                this.SetFormCaption(parentFileName);

                string methodFileName = fileName.Substring(fileName.LastIndexOf("\\") + 1);
                SaveMethod(methodFileName);
            }
        }

        private void SetFormCaption(string caption)
        {
            // Caption and currentFile change together, so anything reading currentFile sees what
            // the title shows.
            currentFile = caption;
            this.Text = baseCaption + " - " + caption;
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The prompt comes before exit, and the application exits whether the answer is No or
            // the save fails.
            if (this.axInstrumentEditorControlEditMgr1.Modified)
            {
                if (AcquityMessageBox.Show("Do you want to save the changes?", "Save Changes", MessageBoxButtons.YesNo, AcquityMessageBox.MessageType.Question) == DialogResult.Yes) this.OnFileSave(null, null);
            }
            Application.Exit();
        }


        public void OnFilePrint(object sender, EventArgs e)
        {

            string fileExt = ".method";

            // The document name is the caption's method name plus ".method", including any
            // trailing "*".
            AcquityPrintDocument doc = new AcquityPrintDocument(currentFile + fileExt);

            // The printed text comes from the control's current method, whether saved or not.
            string method = printer.PrintMethod(axInstrumentEditorControlEditMgr1.Method, PrintFormat.fmtText);
            doc.AddText(method);

            PrintDialog dlg = new PrintDialog();
            dlg.Document = doc;

            DialogResult result = dlg.ShowDialog();
            if (result == DialogResult.OK)
            {
                doc.PrinterSettings = dlg.PrinterSettings;
                doc.Print();
            }
        }

        private void SaveMethod(string fileName)
        {
            try
            {
                // Called for its side effect: it sets the access object's project, so
                // LoadAnalystMethod and SaveAnalystMethod resolve the bare file name there.
                GetAnalystProject();
                string method = axInstrumentEditorControlEditMgr1.Method;
                String XML = printer.PrintMethod(method, PrintFormat.fmtAnalystXML);

                // TransformXml throws on failure, which lands in the catch below before anything
                // is written.
                String TransformedXML = TransformXml(XML);

                var asciiEncoder = Encoding.ASCII;
                var unicodeEncoder = Encoding.Unicode;

                // Convert unicode bytes to ASCII bytes   
                byte[] unicodeBytes = unicodeEncoder.GetBytes(TransformedXML);
                // Encoding.ASCII turns each character outside ASCII into "?", here and in the
                // hidden data below.
                byte[] asciiBytes = Encoding.Convert(unicodeEncoder, asciiEncoder, unicodeBytes);
                // The existing .dam is loaded, only its vendor part (picked by driverGUID) is
                // replaced, and it is saved back under the same name.
                AcqMethod AAOMethod = (AcqMethod)AAO.LoadAnalystMethod(AAOHandle, fileName);
                VendorAppMethod editorMethod = (VendorAppMethod)AAO.FindSWAppMethodObject(AAOHandle, AAOMethod, AcquityMethodEditor.driverGUID);
                editorMethod.MethodData = asciiBytes;
                byte[] hiddenByteData = Encoding.Unicode.GetBytes(method);
                asciiBytes = Encoding.Convert(unicodeEncoder, asciiEncoder, hiddenByteData);
                // HiddenMethodData keeps the control's own method text, which OpenMethod reads
                // back to restore the editor.
                editorMethod.HiddenMethodData = asciiBytes;
                editorMethod.SetInjectionVolumeRange(injectionVolumeMax, injectionVolumeMin, injectionVolumeDefault);
                AAO.SaveAnalystMethod(AAOHandle, fileName, AAOMethod);
            }
            catch (Exception ex)
            {
                // The edits stay unsaved, and the caption says so.
                this.SetFormCaption(currentFile + "*");
                MessageBox.Show("The method could not be saved: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the editor's hidden data, empty when the file holds none, which the caller
        /// treats as a new method; null when the file cannot be read.
        /// </summary>
        private string OpenMethod(string fileName) 
        {
            string hiddenData = string.Empty;
            try
            {
                AcqMethod AAOMethod = (AcqMethod)AAO.LoadAnalystMethod(AAOHandle, fileName);
                VendorAppMethod editorMethod = (VendorAppMethod)AAO.FindSWAppMethodObject(AAOHandle, AAOMethod, AcquityMethodEditor.driverGUID);
                byte[] hiddenRawData = (byte[])editorMethod.HiddenMethodData;
                // Decoded as ASCII, matching how SaveMethod encodes it.
                hiddenData = Encoding.ASCII.GetString(hiddenRawData);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The method could not be opened: " + ex.Message);
                hiddenData = null;
            }
            return hiddenData;
        }

        private string GetAnalystProject()
        {
            string projectDatabase = string.Empty;
            string project = AAO.GetAnalystProject(AAOHandle, out projectDatabase);
            // Database D:\Data and project P1 give "D:\Data\P1\Acquisition Methods". Each call
            // also makes that project current in the access object and updates methodDirectory.
            string method = string.Format("{0}\\{1}\\Acquisition Methods", projectDatabase, project);
            AAO.SetAAOProject(AAOHandle, projectDatabase, project);
            methodDirectory = method;
            return method;
        }

        /// <summary>
        /// Throws on any failure, including a missing stylesheet, so that nothing is saved.
        /// </summary>
        private string TransformXml(string xml)
        {
            TextReader stringReader = new StringReader(xml);
            XmlTextReader reader = new XmlTextReader(stringReader);
            // With no resolver, external DTDs and entities referenced by the XML are not fetched.
            reader.XmlResolver = null;
            XPathDocument document = new XPathDocument(reader);
            XslCompiledTransform transform = new XslCompiledTransform();
            // The stylesheet is loaded anew on every save, from the folder given by
            // AcquitySettings.HTMLDirectory.
            transform.Load(AcquitySettings.HTMLDirectory + "\\ACQ-AAO\\FieldDefToAcqMethod.xslt");
            StringBuilder builder = new StringBuilder();
            TextWriter writer = new StringWriter(builder);
            // No XSLT arguments are passed, and the output is collected in builder as one string.
            transform.Transform(document, null, writer);

            return builder.ToString();
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EditorForm2));
            this.axInstrumentEditorControlEditMgr1 = new AxInstrumentEditorControlEDITMGRLib.AxInstrumentEditorControlEditMgr();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.newMethodToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openMethodToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.saveMethodToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveMethodAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.printToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            ((System.ComponentModel.ISupportInitialize)(this.axInstrumentEditorControlEditMgr1)).BeginInit();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // axInstrumentEditorControlEditMgr1
            // 
            this.axInstrumentEditorControlEditMgr1.Dock = System.Windows.Forms.DockStyle.Left;
            this.axInstrumentEditorControlEditMgr1.Enabled = true;
            this.axInstrumentEditorControlEditMgr1.Location = new System.Drawing.Point(0, 24);
            this.axInstrumentEditorControlEditMgr1.Name = "axInstrumentEditorControlEditMgr1";
            this.axInstrumentEditorControlEditMgr1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axInstrumentEditorControlEditMgr1.OcxState")));
            this.axInstrumentEditorControlEditMgr1.Size = new System.Drawing.Size(665, 538);
            this.axInstrumentEditorControlEditMgr1.TabIndex = 0;
            // 
            // timer1
            // 
            this.timer1.Interval = 500;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem1});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(609, 24);
            this.menuStrip1.TabIndex = 1;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.newMethodToolStripMenuItem,
            this.openMethodToolStripMenuItem,
            this.toolStripSeparator1,
            this.saveMethodToolStripMenuItem,
            this.saveMethodAsToolStripMenuItem,
            this.toolStripSeparator2,
            this.printToolStripMenuItem,
            this.toolStripSeparator3,
            this.exitToolStripMenuItem});
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(35, 20);
            this.toolStripMenuItem1.Text = "File";
            // 
            // newMethodToolStripMenuItem
            // 
            this.newMethodToolStripMenuItem.Name = "newMethodToolStripMenuItem";
            this.newMethodToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.newMethodToolStripMenuItem.Text = "New method";
            this.newMethodToolStripMenuItem.Click += new System.EventHandler(this.OnFileNew);
            // 
            // openMethodToolStripMenuItem
            // 
            this.openMethodToolStripMenuItem.Name = "openMethodToolStripMenuItem";
            this.openMethodToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.openMethodToolStripMenuItem.Text = "Open method";
            this.openMethodToolStripMenuItem.Click += new System.EventHandler(this.OnFileOpen);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(148, 6);
            // 
            // saveMethodToolStripMenuItem
            // 
            this.saveMethodToolStripMenuItem.Name = "saveMethodToolStripMenuItem";
            this.saveMethodToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.saveMethodToolStripMenuItem.Text = "Save method";
            this.saveMethodToolStripMenuItem.Click += new System.EventHandler(this.OnFileSave);
            // 
            // saveMethodAsToolStripMenuItem
            // 
            this.saveMethodAsToolStripMenuItem.Name = "saveMethodAsToolStripMenuItem";
            this.saveMethodAsToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.saveMethodAsToolStripMenuItem.Text = "Save method as";
            this.saveMethodAsToolStripMenuItem.Click += new System.EventHandler(this.OnFileSaveAs);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(148, 6);
            // 
            // printToolStripMenuItem
            // 
            this.printToolStripMenuItem.Name = "printToolStripMenuItem";
            this.printToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.printToolStripMenuItem.Text = "Print";
            this.printToolStripMenuItem.Click += new System.EventHandler(this.OnFilePrint);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(148, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // EditorForm2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(609, 562);
            this.Controls.Add(this.axInstrumentEditorControlEditMgr1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "EditorForm2";
            this.Text = "Talrelor Method Editor";
            this.Load += new System.EventHandler(this.EditorForm_Load);
            this.Deactivate += new System.EventHandler(this.EditorForm_Deactivate);
            ((System.ComponentModel.ISupportInitialize)(this.axInstrumentEditorControlEditMgr1)).EndInit();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }

}
