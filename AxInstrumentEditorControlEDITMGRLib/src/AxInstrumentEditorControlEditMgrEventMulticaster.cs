/*
 * Implements the editor's COM event interface in a class that holds the wrapper control passed to
 * its constructor.
 */
namespace AxInstrumentEditorControlEDITMGRLib
{
    /// <summary>
    /// With ClassInterfaceType.None, COM generates no class interface, so clients reach this object
    /// only through interfaces it implements.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class AxInstrumentEditorControlEditMgrEventMulticaster : InstrumentEditorControlEDITMGRLib._DInstrumentEditorControlEditMgrEvents
    {
        /// <summary>
        /// Assigned only by the constructor, unchecked, so it can be null.
        /// </summary>
        private AxInstrumentEditorControlEditMgr parent;
        
        public AxInstrumentEditorControlEditMgrEventMulticaster(AxInstrumentEditorControlEditMgr parent)
        {
            this.parent = parent;
        }
    }
}
