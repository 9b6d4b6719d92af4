/*
 * Declares a sealed sink that implements the control's event interface, so the COM object can call
 * back into .NET. Its public cookie field starts at 0, and because the constructor is internal,
 * only this assembly can create one.
 */
namespace InstrumentEditorControlEDITMGRLib
{
	using System.Runtime.InteropServices;

	[TypeLibType(TypeLibTypeFlags.FHidden)]
	[ClassInterface(ClassInterfaceType.None)]
	public sealed class _DInstrumentEditorControlEditMgrEvents_SinkHelper : _DInstrumentEditorControlEditMgrEvents
	{
		///------------------------------------------------------------------------
		/// <summary>
		/// The cookie for the connection point.
		/// </summary>
		public int m_dwCookie;

		///------------------------------------------------------------------------
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <seealso cref="m_dwCookie"/>
		internal _DInstrumentEditorControlEditMgrEvents_SinkHelper()
		{
			m_dwCookie = 0;
		}
    }
}
