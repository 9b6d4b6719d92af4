/*
 * Defines the dispatch-only interface that the control class implements. It is declared
 * InterfaceIsIDispatch, so each call goes through IDispatch by the member's DispId and not by
 * vtable slot, and member order does not matter. The IDs must match the control's type library and
 * the class wrapper: 1 and 2 for the properties, 3 to 9 for the methods.
 */
namespace InstrumentEditorControlEDITMGRLib
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
	[Guid("7990F63C-D5AF-4F13-94C9-A46B1EDB4F68")]
	public interface _DInstrumentEditorControlEditMgr
	{
		/// <summary>
		/// Getter and setter share DispId 1, and the runtime chooses a property get or put when it
		/// invokes. Both accessors marshal the value as a BSTR.
		/// </summary>
		[DispId(1)]
		string Method
		{
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[DispId(2)]
		bool Modified
		{
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			get;
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			set;
		}

		/// <summary>
		/// -552 is the standard About-box dispatch ID, so containers can call it without knowing
		/// this interface.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(-552)]
		void AboutBox();

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(3)]
		void NewMethod();

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(4)]
		void ShowHelp();

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(5)]
		bool Initialize([MarshalAs(UnmanagedType.BStr)] string options);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(6)]
		bool Show([MarshalAs(UnmanagedType.BStr)] string Method);

		/// <summary>
		/// IDs 7 to 9 carry the same three calls that IEditManagerEx declares, reached here by
		/// DispId instead of by vtable position.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(7)]
		void NewMethodWithConfig([MarshalAs(UnmanagedType.BStr)] string configXML);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(8)]
		void ShowWithConfig([MarshalAs(UnmanagedType.BStr)] string methodXML, [MarshalAs(UnmanagedType.BStr)] string configXML);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(9)]
		void SetMethodWithConfig([MarshalAs(UnmanagedType.BStr)] string methodXML, [MarshalAs(UnmanagedType.BStr)] string configXML);
	}
}
