/*
 * Describes the COM interface through which a caller hands method XML and configuration XML
 * strings to the editor object. With no InterfaceType attribute it defaults to a dual interface,
 * so calls bind by vtable position.
 */
namespace InstrumentEditorControlEDITMGRLib
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FDispatchable)]
	[Guid("30A04BC6-B087-4110-A3EE-91A59145619B")]
	public interface IEditManagerEx
	{
		/// <summary>
		/// Declaration order sets each method's vtable slot, so these three methods must keep this
		/// order.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		void ShowWithConfig([MarshalAs(UnmanagedType.BStr)] string methodXML, 
							[MarshalAs(UnmanagedType.BStr)] string configXML);

		[MethodImpl(MethodImplOptions.InternalCall)]
		void NewMethodWithConfig([MarshalAs(UnmanagedType.BStr)] string configXML);

		[MethodImpl(MethodImplOptions.InternalCall)]
		void SetMethodWithConfig([MarshalAs(UnmanagedType.BStr)] string methodXML, 
								 [MarshalAs(UnmanagedType.BStr)] string configXML);
	}
}
