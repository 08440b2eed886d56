using System;
using System.IO;

namespace Brimeto.Empower.EM940
{
   public class Constants
   {
      public const string LogFileExtension = ".log";

      // folders for logging and DB location
      private const string CompanyName = "Brimeto";
      private const string Logs = "Logs";
      private const string EMPOWER = "EMPOWER";
      private const string Modules = "Modules";
      private const string ModuleName = "EM94X";

      /// <summary>
      /// This resolves to CommonApplicationData\Brimeto\EMPOWER\Modules\EM94X. LogsDirectory is
      /// the Logs folder beneath it.
      /// </summary>
      private static readonly string _commonAppDataDirBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyName, EMPOWER, Modules, ModuleName);
      public static readonly string LogsDirectory = Path.Combine(_commonAppDataDirBase, Logs);
   }
}
