using System;

namespace GPSmeter_core
{
	/// <summary>
	/// Texts shown to the user in the current language (ConfigManager.lang). English is the only
	/// language shipped, and there a text is its own translation.
	/// </summary>
	public static class LanguageManager
	{
		public static string GetText(string text)
		{
			return text;
		}

		public static string GetWebsite()
		{
			return "www.dorsavia.com";
		}
	}
}
