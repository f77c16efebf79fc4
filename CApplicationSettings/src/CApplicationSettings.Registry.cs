using System;
using Microsoft.Win32;

public partial class CApplicationSettings
{
	/// <summary>
	/// Read the setting stored under REGPATH; null when the key or the value is absent.
	/// </summary>
	public static Object ReadSetting(string f_path)
	{
		RegistryKey l_root = m_PlaceToLocalMachine ? Registry.LocalMachine : Registry.CurrentUser;
		using (RegistryKey l_key = l_root.OpenSubKey(REGPATH))
		{
			return l_key == null ? null : l_key.GetValue(f_path);
		}
	}
}
