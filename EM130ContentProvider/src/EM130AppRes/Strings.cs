using System.Globalization;
using System.Resources;

namespace EM130AppRes
{
    /// <summary>The module's localized strings (Strings.resx and its cultures).</summary>
    public static class Strings
    {
        private static readonly ResourceManager ResourceManager = new ResourceManager("EM130AppRes.Strings", typeof(Strings).Assembly);

        /// <summary>The culture the strings are looked up in; null means the thread's UI culture.</summary>
        public static CultureInfo Culture { get; set; }

        public static string DefaultUnknownValue => ResourceManager.GetString("DefaultUnknownValue", Culture);
        public static string Description => ResourceManager.GetString("Description", Culture);
        public static string MacAddress => ResourceManager.GetString("MacAddress", Culture);
    }
}
