using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Talrelor.ACQUITY
{
	/// <summary>
	/// The stored credentials and the logged-on users, kept in the registry under
	/// HKEY_CURRENT_USER\Software\Talrelor\ACQUITY\AAO. A user is named by "domain\user": the
	/// Credentials key holds one password value a user and LastUser, the user stored last; the
	/// UsersLoggedOn key one value a logged-on user.
	/// </summary>
	public static class AAORegManager
	{
		private const string keyPath = @"Software\Talrelor\ACQUITY\AAO";
		private const string credentialsPath = keyPath + @"\Credentials";
		private const string usersPath = keyPath + @"\UsersLoggedOn";
		private const string lastUser = "LastUser";

		/// <summary>
		/// The interactive user, the one running the program.
		/// </summary>
		public static string UserName
		{
			get { return Environment.UserName; }
		}

		public static string Domain
		{
			get { return Environment.UserDomainName; }
		}

		public static bool IsLastUserCurrentUser
		{
			get { return UserKey(Domain, UserName) == Read(credentialsPath, lastUser); }
		}

		/// <summary>
		/// The user's stored password, or an empty string when none is stored.
		/// </summary>
		public static string GetPass(string domain, string user)
		{
			return Read(credentialsPath, UserKey(domain, user));
		}

		public static void DelCred(string domain, string user)
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(credentialsPath, true))
			{
				if (key == null) return;
				key.DeleteValue(UserKey(domain, user), false);
				if ((key.GetValue(lastUser) as string) == UserKey(domain, user)) key.DeleteValue(lastUser, false);
			}
		}

		public static void ClearCredentials()
		{
			Registry.CurrentUser.DeleteSubKeyTree(credentialsPath, false);
		}

		public static bool LoggedOn
		{
			get { return Read(keyPath, "LoggedOn") == bool.TrueString; }
			set
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
					key.SetValue("LoggedOn", value.ToString());
			}
		}

		public static void SetUserLoggedOn(string domain, string user, bool loggedOn)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(usersPath))
			{
				if (loggedOn) key.SetValue(UserKey(domain, user), 1);
				else key.DeleteValue(UserKey(domain, user), false);
			}
		}

		/// <summary>
		/// The logged-on users, each as "domain\user".
		/// </summary>
		public static List<string> UsersLoggedOn
		{
			get
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(usersPath))
					return new List<string>(key == null ? new string[0] : key.GetValueNames());
			}
		}

		/// <summary>
		/// Names a user as the credentials and logged-on users are kept: "domain\user".
		/// </summary>
		public static string UserKey(string domain, string user)
		{
			return domain + "\\" + user;
		}

		private static string Read(string path, string name)
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
				return (key == null) ? string.Empty : (key.GetValue(name) as string) ?? string.Empty;
		}
	}
}
