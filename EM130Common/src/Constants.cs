/*
 * Holds shared string constants: property keys for the module info dictionary, file and folder
 * names, and two machine-wide folder paths built from them once, on first use of the class.
 */
using System;
using System.IO;

namespace EM130Common
{
    /// <summary>
    /// iM constants
    /// </summary>
    public class Constants
    {
        public const string CompanyName = @"Fabrikam";
        public const string ProductFileBaseName = @"EM130_MSP";
       
       
        public const string LogFileExtension = @".log";

        // found under Logs folder
        public const string Logs = @"Logs";

        // property name
        public const string PropFirmwareVersionName = @"FirmwareVersion";
        public const string PropSerialNumberName = @"SerialNumber";
        /// <summary>
        /// GetHaLowModuleInfo uses this, together with PropFirmwareVersionName, as a key in the
        /// dictionary it returns.
        /// </summary>
        public const string PropMacAddressName = @"MACAddress";
        public const string PropProductName = @"Product";
        public const string PropDescriptionName = @"Description";

        public const string PropResOneUri = @"Resource.1.Uri";

        // exe name
        public const string VortexHaLowTestExe = @"VortexHaLowTest.exe";

        // short cut for test
        public const string HaLowTestShortcutName = @"HaLow Test";

        // directory structure under LOCALAPPDATA
        public const string EMPOWER = @"EMPOWER";
        public const string Modules = @"Modules";
        public const string EM13X = @"EM13X";
        public const string Firmware = @"Firmware";
        public const string VortexHaLowTest = @"Vortex HaLow Test";
        public const string ProductName = @"EM130 Module Support";
        public const string ContentProviderName = @"Content Provider";
        public const string Temp = @"Temp";

        /// <summary>
        /// Joins the common application data folder with CompanyName, EMPOWER, Modules and EM13X,
        /// so the path is machine-wide rather than per-user.
        /// </summary>
        private static readonly string _commonAppDataDirBase =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                CompanyName, EMPOWER, Modules, EM13X);

    
        /// <summary>
        /// Static initializers run in textual order, so this must stay below _commonAppDataDirBase;
        /// placed above it, Path.Combine would receive null and throw.
        /// </summary>
        public static readonly string LogsDirectory = Path.Combine(_commonAppDataDirBase, Logs);
      
        public static readonly string TempDirectory = Path.Combine(_commonAppDataDirBase, Temp);
    }
}
