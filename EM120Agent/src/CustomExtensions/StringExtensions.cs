/*
 * Adds a Contains that takes a StringComparison; a null source yields false.
 */
using System;

using log4net;

namespace CustomExtensions
{
    public static class StringExtensions
    {
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            return source?.IndexOf(toCheck, comp) >= 0;
        }
    }

}
