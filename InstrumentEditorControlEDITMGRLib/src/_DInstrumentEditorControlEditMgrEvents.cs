namespace InstrumentEditorControlEDITMGRLib
{
	using System.Runtime.InteropServices;

	/// <summary>
	/// The control's event dispinterface; its GUID is the one the event provider looks up. It
	/// declares no members, for no event of the control is handled.
	/// </summary>
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
	[Guid("12715AA9-42B4-4D8C-88C4-01AB73BB55BE")]
	public interface _DInstrumentEditorControlEditMgrEvents
	{
	}

	/// <summary>
	/// The coclass's event interface: adding a handler goes through the event provider.
	/// </summary>
	[ComVisible(false)]
	[TypeLibType(TypeLibTypeFlags.FHidden)]
	[ComEventInterface(typeof(_DInstrumentEditorControlEditMgrEvents), typeof(_DInstrumentEditorControlEditMgrEvents_EventProvider))]
	public interface _DInstrumentEditorControlEditMgrEvents_Event
	{
	}

	/// <summary>
	/// Coclass interface of the editor control, created as InstrumentEditorControlEditMgrClass.
	/// </summary>
	[ComImport]
	[Guid("7990F63C-D5AF-4F13-94C9-A46B1EDB4F68")]
	[CoClass(typeof(InstrumentEditorControlEditMgrClass))]
	public interface InstrumentEditorControlEditMgr : _DInstrumentEditorControlEditMgr, _DInstrumentEditorControlEditMgrEvents_Event
	{
	}

	/// <summary>
	/// Coclass interface of the extended edit manager, created as EditManagerExClass.
	/// </summary>
	[ComImport]
	[Guid("30A04BC6-B087-4110-A3EE-91A59145619B")]
	[CoClass(typeof(EditManagerExClass))]
	public interface EditManagerEx : IEditManagerEx
	{
	}
}
