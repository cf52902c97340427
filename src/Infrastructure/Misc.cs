using Microsoft.Win32;

namespace Garvanex.Infrastructure.Utililities
{
	public static class Misc
	{
		/// <summary>
		/// Returns default(T) when the key or the value is missing or the value is of another type.
		/// </summary>
		public static T GetRegistryValue<T>(RegistryHive hive, string key, string name, RegistryView view)
		{
			using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
			using (var subKey = baseKey.OpenSubKey(key))
			{
				return subKey?.GetValue(name) is T value ? value : default(T);
			}
		}
	}
}
