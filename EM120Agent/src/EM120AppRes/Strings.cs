using System.Globalization;
using System.Resources;

namespace EM120AppRes
{
	/// <summary>The module's localized strings (Strings.resx and its cultures).</summary>
	public static class Strings
	{
		private static readonly ResourceManager ResourceManager = new ResourceManager("EM120AppRes.Strings", typeof(Strings).Assembly);

		/// <summary>The culture the strings are looked up in; null means the thread's UI culture.</summary>
		public static CultureInfo Culture { get; set; }

		public static string PropDescriptionValue => ResourceManager.GetString("PropDescriptionValue", Culture);
		public static string DefaultUnavailableValue => ResourceManager.GetString("DefaultUnavailableValue", Culture);
		public static string DefaultUnknownValue => ResourceManager.GetString("DefaultUnknownValue", Culture);
	}

	public static class Culture
	{
		/// <summary>Looks the strings up in the user's UI culture, falling back to English.</summary>
		public static void ConfigureLocale()
		{
			Strings.Culture = CultureInfo.CurrentUICulture;
		}
	}
}
