/*
 * Declares a runtime-callable wrapper for a creatable COM control. Creating it with new asks COM
 * for the coclass with this GUID, and the runtime forwards its three extern methods to that
 * object, passing method and configuration XML as BSTR strings.
 */
namespace InstrumentEditorControlEDITMGRLib
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[ComImport]
	[Guid("130DFD6F-1E62-4363-A402-435C47714627")]
	[TypeLibType(TypeLibTypeFlags.FControl | TypeLibTypeFlags.FCanCreate)]
	[ClassInterface(ClassInterfaceType.None)]
	public class EditManagerExClass : IEditManagerEx, EditManagerEx
	{
		/// <summary>
		/// InternalCall with no body means the runtime sends the call to the COM object through the
		/// matching IEditManagerEx member.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void ShowWithConfig(
			[MarshalAs(UnmanagedType.BStr)] string methodXML, 
			[MarshalAs(UnmanagedType.BStr)] string configXML);

		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void NewMethodWithConfig(
			[MarshalAs(UnmanagedType.BStr)] string configXML);

		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void SetMethodWithConfig(
			[MarshalAs(UnmanagedType.BStr)] string methodXML, 
			[MarshalAs(UnmanagedType.BStr)] string configXML);
	}
}
