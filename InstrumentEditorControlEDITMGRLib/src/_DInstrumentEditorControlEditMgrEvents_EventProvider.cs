/*
 * Connects .NET event handlers to a COM object's editor-manager events: the constructor keeps the
 * object's connection point container, and Init looks up the matching connection point and starts
 * an empty sink list.
 */
namespace InstrumentEditorControlEDITMGRLib
{
    using System.Runtime.InteropServices;
    using System;
    using System.Runtime.InteropServices.ComTypes;
    using System.Collections;
    internal sealed partial class _DInstrumentEditorControlEditMgrEvents_EventProvider : _DInstrumentEditorControlEditMgrEvents_Event, IDisposable
    {
        private IConnectionPointContainer m_ConnectionPointContainer;
        private ArrayList m_aEventSinkHelpers;
        private IConnectionPoint m_ConnectionPoint;
        private void Init()
        {
            IConnectionPoint pCP = null;
            // The container finds its connection point by this interface GUID.
            Guid g = typeof(_DInstrumentEditorControlEditMgrEvents).GUID;
            m_ConnectionPointContainer.FindConnectionPoint(ref g, out pCP);
            this.m_ConnectionPoint = pCP;
            this.m_aEventSinkHelpers = new ArrayList();
        }
        public _DInstrumentEditorControlEditMgrEvents_EventProvider(object pContainer)
        {
            // The cast throws InvalidCastException if the object is not a connection point
            // container.
            this.m_ConnectionPointContainer = (IConnectionPointContainer)pContainer;
        }
        public void Dispose()
        {
            Finalize();
            // The cleanup has already run, so the garbage collector skips finalizing this object.
            GC.SuppressFinalize(this);
        }
    }
}
