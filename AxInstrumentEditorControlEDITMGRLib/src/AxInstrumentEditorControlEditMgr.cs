/*
 * Wraps a COM ActiveX control in a Windows Forms AxHost so .NET code can host it and call its
 * members. AxHost creates the control from the class ID passed to the base constructor. It then
 * calls AttachInterfaces to cast the live object to the dispatch interface stored in ocx, and
 * CreateSink to connect an event multicaster through a connection point; DetachSink disconnects
 * it. Every property and method forwards to ocx and throws InvalidActiveXStateException while ocx
 * is still null, so calls work only after the control has been created.
 */
namespace AxInstrumentEditorControlEDITMGRLib
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    
    
    [DesignTimeVisibleAttribute(true)]
    [ClsidAttribute("{2b9595fb-148d-4cad-b64d-bb401fc399ff}")]
    public class AxInstrumentEditorControlEditMgr : AxHost
    {
        
        /// <summary>
        /// Typed COM interface of the hosted control. It is null until AttachInterfaces succeeds,
        /// and stays null if the cast fails, because that exception is swallowed.
        /// </summary>
        private InstrumentEditorControlEDITMGRLib._DInstrumentEditorControlEditMgr ocx;

        private AxInstrumentEditorControlEditMgrEventMulticaster eventMulticaster;

        /// <summary>
        /// Handle to the event connection made in CreateSink, which DetachSink needs in order to
        /// disconnect.
        /// </summary>
        private ConnectionPointCookie cookie;

        public AxInstrumentEditorControlEditMgr() : 
                base("2b9595fb-148d-4cad-b64d-bb401fc399ff")
        {
            // Registers AboutBox so the designer's About Box command calls into the control.
            SetAboutBoxDelegate(new AboutBoxDelegate(AboutBox));
        }
        
        [DispId(1)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual string Method
        {
            get
            {
                // The same null guard comes before each member below. The exception names the
                // member and whether it was a property get, a property set or a method call.
                if ((this.ocx == null))
                {
                    throw new AxHost.InvalidActiveXStateException("Method", AxHost.ActiveXInvokeKind.PropertyGet);
                }
                return this.ocx.Method;
            }
            set
            {
                if ((this.ocx == null))
                {
                    throw new AxHost.InvalidActiveXStateException("Method", AxHost.ActiveXInvokeKind.PropertySet);
                }
                this.ocx.Method = value;
            }
        }
        
        [DispId(2)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual bool Modified
        {
            get
            {
                if ((this.ocx == null))
                {
                    throw new AxHost.InvalidActiveXStateException("Modified", AxHost.ActiveXInvokeKind.PropertyGet);
                }
                return this.ocx.Modified;
            }
            set
            {
                if ((this.ocx == null))
                {
                    throw new AxHost.InvalidActiveXStateException("Modified", AxHost.ActiveXInvokeKind.PropertySet);
                }
                this.ocx.Modified = value;
            }
        }
        
        public virtual void AboutBox()
        {
            if ((this.ocx == null))
            {
                throw new AxHost.InvalidActiveXStateException("AboutBox", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            this.ocx.AboutBox();
        }
        
        public virtual void NewMethod()
        {
            if ((this.ocx == null))
            {
                throw new AxHost.InvalidActiveXStateException("NewMethod", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            this.ocx.NewMethod();
        }
        
        public virtual void ShowHelp()
        {
            if ((this.ocx == null))
            {
                throw new AxHost.InvalidActiveXStateException("ShowHelp", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            this.ocx.ShowHelp();
        }
        
        /// <summary>
        /// Returns the control's boolean result unchanged; what options must contain is decided by
        /// the control.
        /// </summary>
        public virtual bool Initialize(string options)
        {
            if ((this.ocx == null))
            {
                throw new AxHost.InvalidActiveXStateException("Initialize", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            return this.ocx.Initialize(options);
        }
        
        public virtual bool Show(string method)
        {
            if ((this.ocx == null))
            {
                throw new AxHost.InvalidActiveXStateException("Show", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            return this.ocx.Show(method);
        }
        
        public virtual void NewMethodWithConfig(string configXML)
        {
            if ((this.ocx == null))
            {
                throw new AxHost.InvalidActiveXStateException("NewMethodWithConfig", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            this.ocx.NewMethodWithConfig(configXML);
        }
        
        /// <summary>
        /// Both XML strings go to the control as given, with no parsing or checking on the .NET
        /// side.
        /// </summary>
        public virtual void ShowWithConfig(string methodXML, string configXML)
        {
            if ((this.ocx == null))
            {
                throw new AxHost.InvalidActiveXStateException("ShowWithConfig", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            this.ocx.ShowWithConfig(methodXML, configXML);
        }
        
        public virtual void SetMethodWithConfig(string methodXML, string configXML)
        {
            if ((this.ocx == null))
            {
                throw new AxHost.InvalidActiveXStateException("SetMethodWithConfig", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            this.ocx.SetMethodWithConfig(methodXML, configXML);
        }
        
        /// <summary>
        /// Any failure while building the multicaster or connecting is swallowed. The control is
        /// then still usable but raises no events to .NET handlers, and cookie stays null.
        /// </summary>
        protected override void CreateSink()
        {
            try
            {
                this.eventMulticaster = new AxInstrumentEditorControlEditMgrEventMulticaster(this);
                this.cookie = new ConnectionPointCookie(this.ocx, this.eventMulticaster, typeof(InstrumentEditorControlEDITMGRLib._DInstrumentEditorControlEditMgrEvents));
            }
            catch (System.Exception )
            {
            }
        }
        
        protected override void DetachSink()
        {
            try
            {
                // If CreateSink did not set cookie, this call throws, and the catch below ignores
                // it, so detaching never propagates an error.
                this.cookie.Disconnect();
            }
            catch (System.Exception )
            {
            }
        }
        
        protected override void AttachInterfaces()
        {
            try
            {
                // GetOcx returns the underlying COM object. A failed cast is ignored, so the
                // problem surfaces later as InvalidActiveXStateException from the members rather
                // than here.
                this.ocx = ((InstrumentEditorControlEDITMGRLib._DInstrumentEditorControlEditMgr)(this.GetOcx()));
            }
            catch (System.Exception )
            {
            }
        }
    }
}
