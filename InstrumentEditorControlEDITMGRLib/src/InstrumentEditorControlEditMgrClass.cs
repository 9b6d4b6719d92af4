/*
 * Wraps the creatable COM control whose Method string a client reads or replaces, whose Modified
 * flag reports unsaved changes, and which Initialize, Show or the WithConfig calls load together
 * with configuration XML. Each member is extern and carries a DispId, so the runtime dispatches it
 * to the COM object by that ID. ComSourceInterfaces lets .NET handlers subscribe to the object's
 * outgoing event interface.
 */
namespace InstrumentEditorControlEDITMGRLib
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	/// <summary>
	/// ComSourceInterfaces takes fully qualified interface names separated by nulls, and the list
	/// ends with a double null.
	/// </summary>
	[ComImport]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FControl | TypeLibTypeFlags.FCanCreate)]
	[Guid("2B9595FB-148D-4CAD-B64D-BB401FC399FF")]
	[ComSourceInterfaces("InstrumentEditorControlEDITMGRLib._DInstrumentEditorControlEditMgrEvents\0\0")]
	public class InstrumentEditorControlEditMgrClass : _DInstrumentEditorControlEditMgr, InstrumentEditorControlEditMgr, _DInstrumentEditorControlEditMgrEvents_Event
	{
		/// <summary>
		/// Method and Modified repeat dispatch IDs 1 and 2 from _DInstrumentEditorControlEditMgr,
		/// and the two declarations must keep the same IDs.
		/// </summary>
		[DispId(1)]
		public virtual extern string Method
		{
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[DispId(2)]
		public virtual extern bool Modified
		{
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			get;
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			set;
		}

		/// <summary>
		/// -552 is the standard dispatch ID that ActiveX containers use for an About box.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(-552)]
		public virtual extern void AboutBox();

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(3)]
		public virtual extern void NewMethod();

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(4)]
		public virtual extern void ShowHelp();

		/// <summary>
		/// Initialize and Show hand back the control's bool result directly, because PreserveSig
		/// keeps the signature as written instead of rewriting it as an HRESULT plus an out
		/// parameter.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(5)]
		public virtual extern bool Initialize([MarshalAs(UnmanagedType.BStr)] string options);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(6)]
		public virtual extern bool Show([MarshalAs(UnmanagedType.BStr)] string Method);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(7)]
		public virtual extern void NewMethodWithConfig([MarshalAs(UnmanagedType.BStr)] string configXML);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(8)]
		public virtual extern void ShowWithConfig([MarshalAs(UnmanagedType.BStr)] string methodXML, [MarshalAs(UnmanagedType.BStr)] string configXML);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(9)]
		public virtual extern void SetMethodWithConfig([MarshalAs(UnmanagedType.BStr)] string methodXML, [MarshalAs(UnmanagedType.BStr)] string configXML);
	}
}
