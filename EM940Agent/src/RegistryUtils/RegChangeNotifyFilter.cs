// R9_SW_SVN_TRUNK/new-Common/HostServices/Agents/EM940Agent/RegistryUtils.RegChangeNotifyFilter.cs
using System;

namespace RegistryUtils
{
  /// <summary>
  /// Values are distinct powers of two, so filters combine with bitwise OR; Key | Value gives 5.
  /// </summary>
  [FlagsAttribute]
  public enum RegChangeNotifyFilter
  {
    Key = 1,
    Attribute = 2,
    Value = 4,
    Security = 8,
  }
}
