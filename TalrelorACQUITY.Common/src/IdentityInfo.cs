using System;
using System.Reflection;

namespace Talrelor.ACQUITY.CommonForms
{
	/// <summary>
	/// The identity of an assembly: its title and version, read from the assembly itself.
	/// </summary>
	public class IdentityInfo
	{
		public IdentityInfo(Assembly assembly)
		{
			AssemblyTitleAttribute title = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute));
			Title = (title != null) ? title.Title : assembly.GetName().Name;
			Version = assembly.GetName().Version;
		}

		public string Title { get; private set; }

		public Version Version { get; private set; }

		public override string ToString()
		{
			return Title + " " + Version;
		}
	}
}
