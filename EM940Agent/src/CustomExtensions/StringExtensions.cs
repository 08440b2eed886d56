// R9_SW_SVN_TRUNK/new-Common/HostServices/Agents/EM940Agent/CustomExtensions.cs
using System;

namespace CustomExtensions
{
  /// <summary>
  /// Includes an additional overload that allows you to specify the StringComparison behavior
  /// you'd like to use. The new overload includes a third parameter that takes any
  /// of the StringComparison values to control case, culture, etc.
  /// </summary>
  public static class StringExtensions
  {
    public static bool Contains(this string source, string toCheck, StringComparison comp)
    {
      // A null source gives a null int? and null >= 0 is false, so this returns false rather than
      // throwing.
      return source?.IndexOf(toCheck, comp) >= 0;
    }
  }
}
