/*
 * Tears down the event provider's COM connection point while holding the lock on the provider
 * object. Each sink helper's cookie is unadvised, the helper list is emptied, and the connection
 * point is released and set to null.
 */
namespace InstrumentEditorControlEDITMGRLib
{
    using System.Runtime.InteropServices;
    using System.Threading;

    internal sealed partial class _DInstrumentEditorControlEditMgrEvents_EventProvider
    {
        /// <summary>
        /// Unadvises every sink helper from the connection point and releases it; called by
        /// Dispose.
        /// </summary>
        public void Finalize()
        {
            Monitor.Enter(this);
            try
            {
                if (m_ConnectionPoint != null)
                {
                    foreach (_DInstrumentEditorControlEditMgrEvents_SinkHelper sinkHelper in m_aEventSinkHelpers)
                    {
                        m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                    }
                    m_aEventSinkHelpers.Clear();
                    Marshal.ReleaseComObject(m_ConnectionPoint);
                    // With the field null, a later call skips the whole body.
                    m_ConnectionPoint = null;
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }
}
