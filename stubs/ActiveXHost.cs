// Stand-in for ActiveX hosting and for the instrument method editor control. Mono cannot host an
// ActiveX control off Windows, so this AxHost, found by the editor control's wrapper before the
// framework's, shows a text box editor that holds the method XML.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using InstrumentEditorControlEDITMGRLib;

namespace AxInstrumentEditorControlEDITMGRLib
{
    public class AxHost : Control, ISupportInitialize
    {
        private object ocx;
        private AboutBoxDelegate aboutBox;

        /// <summary>
        /// Off Windows no control is looked up by its class id: EndInit creates the stand-in editor.
        /// </summary>
        public AxHost(string clsid)
        {
        }

        public System.Windows.Forms.AxHost.State OcxState { get; set; }

        public void BeginInit()
        {
        }

        /// <summary>
        /// Creates the editor control, shows it filling the host, then attaches the wrapper to it.
        /// </summary>
        public void EndInit()
        {
            if (ocx != null) return;
            EditorControl editor = new EditorControl();
            editor.Dock = DockStyle.Fill;
            Controls.Add(editor);
            ocx = editor;
            AttachInterfaces();
            CreateSink();
        }

        protected object GetOcx()
        {
            return ocx;
        }

        protected void SetAboutBoxDelegate(AboutBoxDelegate d)
        {
            aboutBox = d;
        }

        protected virtual void AttachInterfaces()
        {
        }

        protected virtual void CreateSink()
        {
        }

        protected virtual void DetachSink()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && ocx != null) DetachSink();
            base.Dispose(disposing);
        }

        public delegate void AboutBoxDelegate();

        public enum ActiveXInvokeKind
        {
            MethodInvoke,
            PropertyGet,
            PropertySet
        }

        [AttributeUsage(AttributeTargets.Class)]
        public sealed class ClsidAttribute : Attribute
        {
            public ClsidAttribute(string clsid)
            {
            }
        }

        public class InvalidActiveXStateException : Exception
        {
            public InvalidActiveXStateException(string name, ActiveXInvokeKind kind)
                : base(string.Format("The control is not created, so {0} ({1}) cannot be used.", name, kind))
            {
            }
        }

        /// <summary>
        /// Connects an event sink to a control; the sink must implement the event interface.
        /// </summary>
        public class ConnectionPointCookie
        {
            private object source;

            public ConnectionPointCookie(object source, object sink, Type eventInterface)
            {
                if (!eventInterface.IsInstanceOfType(sink))
                    throw new InvalidCastException("The sink does not implement " + eventInterface.Name);
                this.source = source;
            }

            public void Disconnect()
            {
                source = null;
            }
        }
    }

    /// <summary>
    /// The stand-in editor control: a multi-line text box holding the method XML.
    /// </summary>
    public class EditorControl : TextBox, _DInstrumentEditorControlEditMgr
    {
        private const string newMethod = "<InstrumentMethod>\r\n  <RunTime>1.0</RunTime>\r\n  <Channel>\r\n    <Name>UV 254 nm</Name>\r\n    <Format>2D</Format>\r\n    <Units>AU</Units>\r\n    <SamplingRate>20</SamplingRate>\r\n  </Channel>\r\n</InstrumentMethod>";

        public EditorControl()
        {
            Multiline = true;
            ScrollBars = ScrollBars.Both;
            WordWrap = false;
        }

        /// <summary>
        /// True after any change of the text but the loading of a method.
        /// </summary>
        public new bool Modified { get; set; }

        protected override void OnTextChanged(EventArgs e)
        {
            Modified = true;
            base.OnTextChanged(e);
        }

        public string Method
        {
            get { return Text; }
            set
            {
                Text = value;
                Modified = false;
            }
        }

        public void AboutBox()
        {
            MessageBox.Show("Instrument method editor (stand-in)", "About");
        }

        public void NewMethod()
        {
            Method = newMethod;
        }

        public void ShowHelp()
        {
        }

        public bool Initialize(string options)
        {
            return true;
        }

        public bool Show(string method)
        {
            if (method != null) Method = method;
            Show();
            return true;
        }

        public void NewMethodWithConfig(string configXML)
        {
            NewMethod();
        }

        public void ShowWithConfig(string methodXML, string configXML)
        {
            Show(methodXML);
        }

        public void SetMethodWithConfig(string methodXML, string configXML)
        {
            Method = methodXML;
        }
    }
}
