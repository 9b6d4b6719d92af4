/*
 * Exercises the editor's ActiveX wrapper as a form would host it. OnForm sites the wrapper on a
 * form, and the first test then shows the form and drives Initialize, NewMethod, Method and Show
 * while watching Modified. The second test shows that a wrapper never sited on a form throws on
 * any access.
 */
using System.ComponentModel;
using System.Windows.Forms;
using AxInstrumentEditorControlEDITMGRLib;
using Xunit;

namespace Tests
{
    public class EditorControlTests
    {
        /// <summary>
        /// Places the wrapper on a form the way EditorForm2.InitializeComponent does.
        /// </summary>
        internal static AxInstrumentEditorControlEditMgr OnForm(Form form)
        {
            // The control is added between BeginInit and EndInit, so it already has its parent
            // form when initialization ends.
            AxInstrumentEditorControlEditMgr editor = new AxInstrumentEditorControlEditMgr();
            ((ISupportInitialize)editor).BeginInit();
            form.Controls.Add(editor);
            ((ISupportInitialize)editor).EndInit();
            return editor;
        }

        [Fact]
        public void WrapperOnAFormEditsMethods()
        {
            using (Form form = new Form())
            {
                AxInstrumentEditorControlEditMgr editor = OnForm(form);
                // The form is shown before the first call, so every call below runs on a sited,
                // visible wrapper.
                form.Show();
                Assert.True(editor.Initialize("<Options/>"));

                editor.NewMethod();
                Assert.Contains("<RunTime>1.0</RunTime>", editor.Method);
                Assert.False(editor.Modified);

                editor.Method = "<InstrumentMethod><RunTime>2.5</RunTime></InstrumentMethod>";
                Assert.True(editor.Show(null));
                Assert.Equal("<InstrumentMethod><RunTime>2.5</RunTime></InstrumentMethod>", editor.Method);
                // Assigning Method and showing it leaves Modified false; only the edit below, made
                // in the inner TextBox at Controls[0], sets it.
                Assert.False(editor.Modified);

                ((TextBox)editor.Controls[0]).AppendText(" ");
                Assert.True(editor.Modified);
            }
        }

        [Fact]
        public void WrapperThrowsBeforeTheControlExists()
        {
            AxInstrumentEditorControlEditMgr editor = new AxInstrumentEditorControlEditMgr();
            // This wrapper is never added to a form or initialized, so both the property read and
            // the method call throw.
            Assert.Throws<AxInstrumentEditorControlEDITMGRLib.AxHost.InvalidActiveXStateException>(() => editor.Method);
            Assert.Throws<AxInstrumentEditorControlEDITMGRLib.AxHost.InvalidActiveXStateException>(() => editor.NewMethod());
        }
    }
}
