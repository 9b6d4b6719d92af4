/*
 * Lazily builds one IdentityInfo for the executing assembly on the first Info call, then returns
 * that cached instance.
 */
using System.Reflection;
using System.Windows.Forms;
using Talrelor.ACQUITY.CommonForms;

namespace Talrelor.ACQUITY
{
	public class Identity
	{
		public static IdentityInfo Info()
		{
			if (info == null) info = new IdentityInfo(Assembly.GetExecutingAssembly());
			return info;
		}

		private static IdentityInfo info = null;
	}
}
