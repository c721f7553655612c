using System;
using Microsoft.Win32;
using System.Reflection;

namespace sbPopper
{
	class sbStartup
	{
		/// <summary>
		/// Adds or removes a per-user Run entry so the executable starts at logon.
		/// </summary>
		public static void Enable(bool state)
		{
			const string name = "sbPopper";

			string ExePath = Assembly.GetEntryAssembly().Location;
			RegistryKey reg = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");

			// Check for existance of key and create if not
			Object o = reg.GetValue(name);

			if (!state)
			{
				// We want to turn the key off
				if (o != null)
				{
					reg.DeleteValue(name); // Remove the key
				}

				reg.Close();
				return;
			}

			// We want to turn the key on
			if (null != o)
			{
				// An entry of another kind or with another path is overwritten with this
				// executable's path.
				if (RegistryValueKind.String == reg.GetValueKind(name))
				{
					if ((string)o == ExePath)
					{
						reg.Close();
						return;
					}
				}
			}

			// Add startup key data
			reg.SetValue(name, ExePath);
			reg.Close();
		}
	}
}
