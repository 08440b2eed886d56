/*
 * Connects one installed module bay to the hub. The hub calls OnCreate with the bay index, and the
 * provider then subscribes to ModuleManager property and status events and queues work on the
 * thread pool. Each worker reads the bay's status and property dictionary and builds an
 * EM940Properties snapshot, deriving the description from the USB serial prefix. It replaces the
 * shared _EM940Properties and raises BasicDataChanged and CustomDataChanged only when a field
 * differs. The startup worker also opens the radio through SrlManager to read its firmware version
 * and announce an upgrade. A firmware install runs on the caller's thread, with a registry flag
 * and a sleep-prevention request set before it and cleared after it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Brimeto.Empower.Common;
using Brimeto.Empower.Hub.SDK;
using Brimeto.Empower.Manager;

namespace Brimeto.Empower.EM940
{
   // an object of this class will be created at startup for each installed instance of this module
   // The EMPOWER Hub will use this object (and the ModuleManager object) to exchange status and
   // property information with the instance of the module.
   public class EM940ContentProvider : IEmpowerContentProvider, IDisposable
   {
      // well known property names, retrieved when the module is installed, that can be used to build a hub
      // module entry
      private const string PropProductName = @"Product";
      private const string PropFirmwareVersionName = @"FirmwareVersion";
      /// <summary>
      /// ExtractProperties reads the radio COM port from Resource.1.Uri first and uses this key
      /// only as a fallback.
      /// </summary>
      private const string PropMikimotoPortName = @"RTK Radio Com Port";
      private const string PropDescriptionName = @"Description";
      private const string PropResOneUri = @"Resource.1.Uri";

      private const string ManufacturerValue = @"Brimeto Inc.";
      private const string DefaultProductValue = @"EM940";
      private const string DefaultFirmwareVersionValue = @"";

      // keys in the content provider indications registry where flags are managed to turn on Vbus by suspend state
      // The keys are identified by moduleBayIndex
      // We use this key to store flag which indicate IF VBUS suspend should be enabled and if firmware update is requested
      // this part is related to EM922
      // Content provider of the module should set this flag to "1" during firmware update to prevent power off 
      // of the device during firmware update in suspend mode because of the "long" time spend to update. 
      // This flag should be set back to "0" directly after completeion
      // If content provider forgets to set the flag back to 0 then Sustem Service will automatically reset it during next device restart
      private const string ContentProviderIndicationsRegPath = @"SOFTWARE\Brimeto\EMPOWER\EM940\";
      /// <summary>
      /// The bay index is appended to both value names, so bay 2 gives SetVbusInSuspend_2 and
      /// UpdatedFirmwareVersion_2.
      /// </summary>
      private const string SetVbusInSuspendRegKey = @"SetVbusInSuspend_";
      private const string UpdatedFirmwareVersionRegKey = "UpdatedFirmwareVersion_";

      private ModuleManager _moduleManager;
      /// <summary>
      /// Holds UInt32.MaxValue until OnCreate supplies the real bay, so OnCreate must run before
      /// registry names or SrlManager instances are built from it.
      /// </summary>
      private uint _moduleBayIndex = UInt32.MaxValue;

      /// <summary>
      /// The public properties read this shared snapshot, and worker threads swap it for a new
      /// copy. It is non-null from the constructor on.
      /// </summary>
      public EM940Properties _EM940Properties;

      /// <summary>
      /// These static defaults are read from the localized resource strings when the type is
      /// initialized, which happens before any instance constructor runs.
      /// </summary>
      private static string DefaultSerialNumberValue = EM940AppRes.Strings.DefaultUnknownValue;
      private static string DefaultMikimotoPortValue = EM940AppRes.Strings.DefaultUnknownValue;
      private static string DefaultDescriptionValue = EM940AppRes.Strings.PropDescriptionValue;
      private string _manufacturer = ManufacturerValue;
      /// <summary>
      /// Each provider instance makes its own Bitmap copy of the resource logo.
      /// </summary>
      private System.Drawing.Image _productImage = new System.Drawing.Bitmap(Properties.Resources.Logo);
      private IList<DefaultShortcut> _defaultShortcuts = new List<DefaultShortcut>();

      private const int _moduleVendorID = 0x099E;
      private const int _moduleProductID = 0x070B;

      /// <summary>
      /// Overwritten on every StatusChanged event with the latest detailed state.
      /// </summary>
      private ModuleStatus.DetailedState _detailedState;

      public string ProductName => _EM940Properties._productName;
      public string ModuleFirmwareVersion => _EM940Properties._moduleFirmwareVersion;
      public string ModuleSerialNumber => _EM940Properties._moduleSerialNumber;
      public ModuleFirmwareUpdateFlagsType ModuleFirmwareUpdateFlags => ModuleFirmwareUpdateFlagsType.AllowRepeatedInstall;
      public string Manufacturer => _manufacturer;
      public Image ProductImage => _productImage;
      public uint ModuleVendorID => _moduleVendorID;
      public uint ModuleProductID => _moduleProductID;

      /// <summary>
      /// A new read-only wrapper is built on every read, so callers cannot add to _defaultShortcuts
      /// through it.
      /// </summary>
      public IReadOnlyCollection<DefaultShortcut> DefaultShortcuts => new ReadOnlyCollection<DefaultShortcut>(_defaultShortcuts);

      /// <summary>
      /// The last flags passed to SetThreadExecutionState. It starts at zero, which matches neither
      /// value PreventSystemSleep uses, so the first call always reaches the API.
      /// </summary>
      private EXECUTION_STATE CurrentExecutionState;

      public event Action UnrecoverableErrorOccurred;

      public event Action<NotificationCategory, string> NotifyUser;
      public event Action ModuleFirmwareUpdateCheckStarted;
      public event Action<string> ModuleFirmwareUpdateCheckCompleted;
      public event Action ModuleFirmwareDownloadVersionUnavailable;
      public event Action ModuleFirmwareDownloadStarted;
      public event Action<int> ModuleFirmwareDownloadProgress;
      public event Action<string> ModuleFirmwareDownloadCompleted;
      public event Action ModuleFirmwareInstallStarted;
      public event Action<int, string> ModuleFirmwareInstallProgress;
      public event Action ModuleFirmwareInstallCompleted;
      public event Action<string> NewModuleFirmwareAvailable;
      public event Action ModuleFirmwareUpdateCheckFailed;
      public event Action ModuleFirmwareDownloadFailed;
      public event Action ModuleFirmwareInstallFailed;
      public event Action ModuleFirmwareInstallCancelled;
      public event Action ModuleFirmwareDownloadCancelled;
      public event Action BasicDataChanged;
      public event Action<IReadOnlyCollection<CustomData>> CustomDataChanged;

      /// <summary>
      /// Win32 execution-state flags. ES_CONTINUOUS keeps the request in force until the next call
      /// instead of only resetting the idle timer.
      /// </summary>
      [Flags]
      private enum EXECUTION_STATE : uint
      {
         ES_AWAYMODE_REQUIRED = 0x00000040,
         ES_CONTINUOUS = 0x80000000,
         ES_DISPLAY_REQUIRED = 0x00000002,
         ES_SYSTEM_REQUIRED = 0x00000001
      }

      [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
      static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

      public EM940ContentProvider()
      {
         Log.Instance.Debug("EM940ContentProvider constructor");
         // Sets the resource culture for the localized strings that instances read later, such as
         // the labels built in PublishCustomData.
         EM940AppRes.Culture.ConfigureLocale();

         // At this point in the life of the provider, we want to make sure properties have a value so
         // that if there is an attempt to retrieve them before the asynchronous OnCreate thread has run,
         // we don't give a null reference exception.
         SetPropertiesToDefaultValues();
      }

      // called by module manager to initialize
      public void OnCreate(uint moduleBayIndex)
      {
         // Stored before the worker is queued because OnCreated uses it for every ModuleManager
         // and SrlManager call.
         _moduleBayIndex = moduleBayIndex;

         _moduleManager = ModuleManager.Instance;
         _moduleManager.PropertiesChanged += _moduleManager_PropertiesChanged;
         _moduleManager.StatusChanged += _moduleManager_StatusChanged;

         // Disable the CreateOnCreated call so we don't overburden the serial port USB bridge and processor during OnCreate.
         // By putting that call back in a separate and spawned-off thread, we are able to get the module present messages through that have counters.
         ThreadPool.QueueUserWorkItem((e) =>
         {
            OnCreated();
         });
      }

      /// <summary>
      /// Only records the state; status changes queue no work.
      /// </summary>
      private void _moduleManager_StatusChanged(object sender, StatusChangedEventArgs eventArgs)
      {
         Log.Instance.Debug($"StatusChanged: {eventArgs.Status.DetailedState.ToString()}");
         _detailedState = eventArgs.Status.DetailedState;
      }

      private void _moduleManager_PropertiesChanged(object sender, PropertiesChangeEventArgs eventArgs)
      {
         if (eventArgs.KeyValuePairChanges == null)
         {
            // the module has been removed
            Log.Instance.Debug("PropertiesChanged: reset to default values");
            // The defaults are applied synchronously and nothing is published on removal.
            SetPropertiesToDefaultValues();
            return;
         }

         Log.Instance.Debug("PropertiesChanged --> starting work thread");

         // After adding the spawned-off thread call to OnCreated above, we also need long running event
         // threads to run too.  This is not just limited to the properties changed event below, but also if
         // we want to handle status changed events too.  We'll keep this same thread polacy .
         ThreadPool.QueueUserWorkItem((e) =>
         {
            PropertiesChanged();
         });
      }

      /// <summary>
      /// Unsubscribes both handlers and drops the manager reference.
      /// </summary>
      public void OnDestroy()
      {
         _moduleManager.PropertiesChanged -= _moduleManager_PropertiesChanged;
         _moduleManager.StatusChanged -= _moduleManager_StatusChanged;
         _moduleManager = null;
      }

      /// <summary>
      /// No check is performed: every request ends at once in ModuleFirmwareUpdateCheckFailed.
      /// </summary>
      public void StartModuleFirmwareUpdateCheck()
      {
         ModuleFirmwareUpdateCheckFailed?.Invoke();
      }

      /// <summary>
      /// The version is ignored, and every download request is reported as failed straight away.
      /// </summary>
      public void StartModuleFirmwareDownload(string version)
      {
         ModuleFirmwareDownloadFailed?.Invoke();
      }

      /// <summary>
      /// Raises the cancelled event directly; no download is running here to stop.
      /// </summary>
      public void CancelModuleFirmwareDownload()
      {
         ModuleFirmwareDownloadCancelled?.Invoke();
      }

      /// <summary>
      /// Maps the first three characters of the serial to a radio model. "BAW..." gives MICMSD900,
      /// "BAY..." gives MICMDL400, and any other prefix gives NONE.
      /// </summary>
      private SrlDotNet.SrlDefines.RadioModelMikimoto GetRadioModelFromSerial(string str)
      {
         var radioModel = SrlDotNet.SrlDefines.RadioModelMikimoto.NONE;
         // A serial shorter than three characters, such as "BA", stays NONE.
         if (str.Length >= 3)
         {
            string prefix = str.Substring(0, 3);
            switch (prefix)
            {
               case "BAW":
                  radioModel = SrlDotNet.SrlDefines.RadioModelMikimoto.MICMSD900;
                  break;
               case "BAY":
                  radioModel = SrlDotNet.SrlDefines.RadioModelMikimoto.MICMDL400;
                  break;
            }
         }

         return radioModel;
      }
      /// <summary>
      /// Runs the whole install synchronously and returns only after the radio notifications have
      /// been toggled and both flags are cleared. The version argument is unused; SrlManager
      /// supplies the target version.
      /// </summary>
      public void StartModuleFirmwareInstall(string version)
      {
         // Enable Vbus-in-suspend when the EM940 content provider sends back a start notification of firmware update
         SetVbusSuspendSetting(true);

         PreventSystemSleep(true);
         ModuleFirmwareInstallStarted?.Invoke();
         // The bay index is narrowed to a byte, and the port comes from the current snapshot.
         SrlDotNet.SrlManager srlMgr = new SrlDotNet.SrlManager((byte)_moduleBayIndex, _EM940Properties._MikimotoComPort);
         srlMgr.FirmwareUpdateProgressEvent += Srl_FirmwareUpdateProgressEvent;

         // Init gets the model derived from the serial, while the version lookup below passes
         // NONE.
         bool srlInit = srlMgr.Init(GetRadioModelFromSerial(_EM940Properties._moduleSerialNumber));
         Log.Instance.Debug("SrlManager.Init() res = " + srlInit.ToString());
         bool updRes = false;
         string newVersion = "";
         if (srlInit)
         {
            // Captured before the upgrade so that it can be written to the registry if the upgrade
            // succeeds.
            newVersion = srlMgr.GetFirmwareUpgradeVersion(SrlDotNet.SrlDefines.RadioModelMikimoto.NONE);
            updRes = srlMgr.UpgradeFw(false);
            if (updRes)
               ModuleFirmwareInstallCompleted?.Invoke();
            else
               ModuleFirmwareInstallFailed?.Invoke();
         }
         else
            ModuleFirmwareInstallFailed?.Invoke();
         // Deinit runs on both the success and the failure path, before the notification toggle.
         srlMgr.Deinit();

         // HubUI maintains radio channel data after firmware update, we need to call NotifyUserDisable/Enable to make it restarting 
         // otherwise HubUI wrigtes everytime the radio default channel to the Mikimoto radio
         Thread.Sleep(500);
         _moduleManager.NotifyUserEnable(_moduleBayIndex, false);
         Thread.Sleep(500);
         _moduleManager.NotifyUserEnable(_moduleBayIndex, true);
         Thread.Sleep(500);

         // Only a successful upgrade writes newVersion under UpdatedFirmwareVersion_<bay>, and the
         // 200 ms pause follows that write before sleep is allowed again.
         if (updRes)
         {
            SetFirmwareUpdateVersion(newVersion);
            Thread.Sleep(200);
         }
         PreventSystemSleep(false);

         // Reset Vbus-in-suspend signal flag. This will happen only after the firmware update above is finished
         SetVbusSuspendSetting(false);
      }

      /// <summary>
      /// Only raises an informational notification; nothing is cancelled.
      /// </summary>
      public void CancelModuleFirmwareInstall()
      {
         NotifyUser(NotificationCategory.Info, "Unable to cancel Firmware Upgrade");
      }

      public void Dispose()
      {
      }

      /// <summary>
      /// Startup worker. It refreshes the snapshot from the manager, then probes the radio for its
      /// firmware version and any upgrade.
      /// </summary>
      void OnCreated()
      {
         // Passing false sets ES_CONTINUOUS alone, which clears any earlier system or away-mode
         // requirement for this thread.
         PreventSystemSleep(false);

         try
         {
            Log.Instance.Debug("OnCreated worker thread");

            IModuleStatus s = _moduleManager.GetModuleStatus(_moduleBayIndex);
            Dictionary<string, string> dict = _moduleManager.GetProperties(_moduleBayIndex);
            ExtractProperties(s, dict, out EM940Properties EM940Props);
            // The MICMSD900 and MICMDL400 models each get their own description string; any other
            // model keeps the description from the property dictionary.
            SrlDotNet.SrlDefines.RadioModelMikimoto radioModel = GetRadioModelFromSerial(EM940Props._moduleSerialNumber);
            switch (radioModel)
            {
               case SrlDotNet.SrlDefines.RadioModelMikimoto.MICMSD900:
                  EM940Props._description = EM940AppRes.Strings.PropDescriptionValue;
                  break;
               case SrlDotNet.SrlDefines.RadioModelMikimoto.MICMDL400:
                  EM940Props._description = EM940AppRes.Strings.PropDescriptionValue400Only;
                  break;
            }

            // Events fire only when some field differs. A copy is stored so that later edits to
            // EM940Props do not touch the shared snapshot.
            if (CompareProperties(EM940Props, _EM940Properties) == false)
            {
               _EM940Properties = new EM940Properties(EM940Props);
               PublishBasicData();
               PublishCustomData();
            }

            SrlDotNet.SrlManager srlMgr = null;
            bool srlInit = false;
            // Makes up to 15 attempts one second apart, about 15 s in all, and stops early when
            // Init succeeds or the manager reports Recoverable.
            for (int i = 0; i < 15; i++)
            {
               Log.Instance.Debug("EM940CP: Waiting for port to be available (" + (i + 1).ToString() + ")");
               Log.Instance.Debug("Mikimoto port = " + _EM940Properties._MikimotoComPort);
               srlMgr = new SrlDotNet.SrlManager((byte)_moduleBayIndex, _EM940Properties._MikimotoComPort);
               srlInit = srlMgr.Init(SrlDotNet.SrlDefines.RadioModelMikimoto.NONE);
               Log.Instance.Debug("SrlManager.Init() res = " + srlInit.ToString());
               if (srlInit || srlMgr.Recoverable)
                  break;
               // Each failed attempt is deinitialized before a new SrlManager is built.
               srlMgr.Deinit();
               Thread.Sleep(1000);
            }


            // Recoverable is checked before srlInit. In that state the upgrade version for the
            // serial-derived model is announced without any version comparison.
            if (srlMgr.Recoverable)
            {
               Log.Instance.Info("SrlManager.Recoverable is set so the radio is in boot mode");
               string newVersion = srlMgr.GetFirmwareUpgradeVersion(GetRadioModelFromSerial(_EM940Properties._moduleSerialNumber));
               NewModuleFirmwareAvailable?.Invoke(newVersion);
            }
            else if (srlInit)
            {
               // The version read from the radio replaces the dictionary value and is published.
               // The upgrade is announced only if NewVersionAvailable finds it newer.
               string currentVersion = srlMgr.GetCurrentRadioFirmwareVersion();
               string newVersion = srlMgr.GetFirmwareUpgradeVersion(SrlDotNet.SrlDefines.RadioModelMikimoto.NONE);
               Log.Instance.Info("SrlManager.GetCurrentRadioFirmwareVersion() = " + currentVersion);
               Log.Instance.Info("SrlManager.GetFirmwareUpgradeVersion() = " + newVersion);
               _EM940Properties._moduleFirmwareVersion = currentVersion;
               PublishBasicData();
               if (NewVersionAvailable(currentVersion, newVersion))
                  NewModuleFirmwareAvailable?.Invoke(newVersion);
            }
            // srlMgr is the last instance built in the loop, so it is non-null even after all 15
            // attempts.
            srlMgr.Deinit();

         }
         catch (Exception e)
         {
            Log.Instance.Error("OnCreated thread error: " + e.Message);
         }

         Log.Instance.Debug("OnCreated worker thread exit");
      }

      /// <summary>
      /// Performs the same refresh as the first half of OnCreated but does not touch the radio, so
      /// _moduleFirmwareVersion returns to the dictionary value. If that differs from the radio
      /// version stored by OnCreated, the comparison fails and the data is republished.
      /// </summary>
      void PropertiesChanged()
      {
         try
         {
            Log.Instance.Debug("PropertiesChanged worker thread");

            IModuleStatus s = _moduleManager.GetModuleStatus(_moduleBayIndex);
            Dictionary<string, string> dict = _moduleManager.GetProperties(_moduleBayIndex);
            ExtractProperties(s, dict, out EM940Properties EM940Props);
            SrlDotNet.SrlDefines.RadioModelMikimoto radioModel = GetRadioModelFromSerial(EM940Props._moduleSerialNumber);
            switch (radioModel)
            {
               case SrlDotNet.SrlDefines.RadioModelMikimoto.MICMSD900:
                  EM940Props._description = EM940AppRes.Strings.PropDescriptionValue;
                  break;
               case SrlDotNet.SrlDefines.RadioModelMikimoto.MICMDL400:
                  EM940Props._description = EM940AppRes.Strings.PropDescriptionValue400Only;
                  break;
            }

            if (CompareProperties(EM940Props, _EM940Properties) == false)
            {
               _EM940Properties = new EM940Properties(EM940Props);
               PublishBasicData();
               PublishCustomData();
            }
         }
         catch (Exception e)
         {
            Log.Instance.Error("PropertiesChanged thread error: " + e.Message);
         }

         Log.Instance.Debug("PropertiesChanged worker thread exit");
      }

      /// <summary>
      /// Compares all five fields with ordinal string equality and returns true only when every one
      /// matches. A changed COM port alone makes it false.
      /// </summary>
      bool CompareProperties(EM940Properties propA, EM940Properties propB)
      {
         bool res = false;
         if (propA._MikimotoComPort == propB._MikimotoComPort &&
             propA._description == propB._description &&
             propA._moduleFirmwareVersion == propB._moduleFirmwareVersion &&
             propA._moduleSerialNumber == propB._moduleSerialNumber &&
             propA._productName == propB._productName)
         {
            res = true;
         }
         return res;
      }

      /// <summary>
      /// Updates the existing snapshot in place and creates one only when none exists yet, as in
      /// the constructor.
      /// </summary>
      public void SetPropertiesToDefaultValues()
      {
         if (_EM940Properties == null)
            _EM940Properties = new EM940Properties();
         _EM940Properties._productName = DefaultProductValue;
         _EM940Properties._moduleFirmwareVersion = DefaultFirmwareVersionValue;
         _EM940Properties._moduleSerialNumber = DefaultSerialNumberValue;
         _EM940Properties._MikimotoComPort = DefaultMikimotoPortValue;
         _EM940Properties._description = DefaultDescriptionValue;
      }

      /// <summary>
      /// Each miss, whether the dictionary is null or lacks the key, falls back to the matching
      /// default. TryGetValue sets the out field to null on a miss, so the default has to be
      /// reassigned.
      /// </summary>
      void ExtractProperties(IModuleStatus s, Dictionary<string, string> modProperties, out EM940Properties EM940Props)
      {
         EM940Props = new EM940Properties();
         if (modProperties == null || !modProperties.TryGetValue(PropProductName, out EM940Props._productName))
            EM940Props._productName = DefaultProductValue;
         if (modProperties == null || !modProperties.TryGetValue(PropDescriptionName, out EM940Props._description))
            EM940Props._description = DefaultDescriptionValue;
         if (modProperties == null || !modProperties.TryGetValue(PropFirmwareVersionName, out EM940Props._moduleFirmwareVersion))
            EM940Props._moduleFirmwareVersion = DefaultFirmwareVersionValue;
         // Tries Resource.1.Uri first, then RTK Radio Com Port, then the unknown default.
         if (modProperties == null || !modProperties.TryGetValue(PropResOneUri, out EM940Props._MikimotoComPort))
         {
            if (modProperties == null || !modProperties.TryGetValue(PropMikimotoPortName, out EM940Props._MikimotoComPort))
               EM940Props._MikimotoComPort = DefaultMikimotoPortValue;
         }

         // The serial never comes from the dictionary. It is taken from the first USB details
         // entry of the status, which therefore needs at least one entry.
         List<IModuleUsbDetails> usb = s.UsbDetails;
         EM940Props._moduleSerialNumber = usb[0].SerialNumber;
      }

      void PublishCustomData()
      {
         // The localized label is formatted with the current radio port.
         string listComPorts = string.Format(EM940AppRes.Strings.SiteRadioPortValue, _EM940Properties._MikimotoComPort);
         List<CustomData> cd = new List<CustomData>()
         {
            new CustomData(CustomData.CustomDataType.Info, EM940AppRes.Strings.Description, _EM940Properties._description),
            new CustomData(CustomData.CustomDataType.Info, EM940AppRes.Strings.SerialPortList, listComPorts),
         };
         // cd[1] is the port line built above.
         Log.Instance.Debug($"Publishing new custom properties {cd[1].Value}");
         CustomDataChanged?.Invoke(cd);
      }

      void PublishBasicData()
      {
         Log.Instance.Debug("Publishing new basic properties");
         BasicDataChanged?.Invoke();
      }

      /// <summary>
      /// Forwards only the percentage, and the status text passed on is null.
      /// </summary>
      private void Srl_FirmwareUpdateProgressEvent(object sender, SrlDotNet.SrlFirmwareUpdateProgressEventArgs e)
      {
         Log.Instance.Debug("Srl_FirmwareUpdateProgressEvent status = " + e.Status.ToString() + ", percent = " + e.PercentComplete.ToString());
         ModuleFirmwareInstallProgress?.Invoke(e.PercentComplete, null);
      }

      void PreventSystemSleep(bool preventSleep)
      {
         // true gives 0x80000041 (system, away mode and continuous), and false gives 0x80000000. A
         // call that repeats the stored value is skipped.
         EXECUTION_STATE theNewState = preventSleep ? EXECUTION_STATE.ES_SYSTEM_REQUIRED | EXECUTION_STATE.ES_AWAYMODE_REQUIRED | EXECUTION_STATE.ES_CONTINUOUS : EXECUTION_STATE.ES_CONTINUOUS;
         if (theNewState != CurrentExecutionState)
         {
            CurrentExecutionState = theNewState;
            SetThreadExecutionState(CurrentExecutionState);
         }
      }

      /// <summary>
      /// Writes 1 or 0 as a DWORD to SetVbusInSuspend_&lt;bay&gt; under the indications key in the
      /// 64-bit HKLM view. It returns false, writing nothing and creating no key, when the key is
      /// missing or an exception occurs.
      /// </summary>
      bool SetVbusSuspendSetting(bool powerOnInSuspend)
      {
          bool bRetVal = false; // return status
          Microsoft.Win32.RegistryKey localMachineSubKey = null;

          Microsoft.Win32.RegistryKey contProvKey = null;

          try
          {
              // Open a subKey on HKEY_LOCAL_MACHINE for write access.
              localMachineSubKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

              // Opened writable. A null result means the key does not exist, and bRetVal stays
              // false.
              contProvKey = localMachineSubKey.OpenSubKey(ContentProviderIndicationsRegPath, true);
              if (contProvKey != null)
              {
                  contProvKey.SetValue(SetVbusInSuspendRegKey + _moduleBayIndex.ToString(), powerOnInSuspend ? 1 : 0);
                  contProvKey.Close();
                  bRetVal = true;
              }
          }
          catch (Exception ex)
          {
              Log.Instance.Debug("SetVbusInSuspend Reg Key is not available: " + ex.ToString());
          }

          // Close HKEY_LOCAL_MACHINE subKey
          localMachineSubKey?.Close();
          return bRetVal;
      }

      /// <summary>
      /// Same pattern as SetVbusSuspendSetting, but stores the version as a string under
      /// UpdatedFirmwareVersion_&lt;bay&gt;.
      /// </summary>
      bool SetFirmwareUpdateVersion(string version)
      {
         bool bRetVal = false; // return status
         Microsoft.Win32.RegistryKey localMachineSubKey = null;

         Microsoft.Win32.RegistryKey contProvKey = null;

         try
         {
            // Open a subKey on HKEY_LOCAL_MACHINE for write access.
            localMachineSubKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

            contProvKey = localMachineSubKey.OpenSubKey(ContentProviderIndicationsRegPath, true);
            if (contProvKey != null)
            {
               contProvKey.SetValue(UpdatedFirmwareVersionRegKey + _moduleBayIndex.ToString(), version);
               contProvKey.Close();
               bRetVal = true;
            }
         }
         catch (Exception ex)
         {
            Log.Instance.Debug("SetFirmwareUpdateVersion Reg Key is not available: " + ex.ToString());
         }

         // Close HKEY_LOCAL_MACHINE subKey
         localMachineSubKey?.Close();
         return bRetVal;
      }

      /// <summary>
      /// Compares the versions numerically component by component. For example, "1.2" against
      /// "v1.2.1" pads the current list to 1,2,0, and the third component 1 &gt; 0 returns true.
      /// </summary>
      private bool NewVersionAvailable(string currentVersion, string newVersion)
      {
         Log.Instance.Info("Enter NewVersionAvailable with " + currentVersion);
         try
         {
            IList<string> curList = GetVersionNumbersList(currentVersion);
            IList<string> newList = GetVersionNumbersList(newVersion);
            // A null list only occurs when GetVersionNumbersList caught an exception.
            if (curList == null || newList == null)
            {
               Log.Instance.Error("Couldn't get version numbers");
               return false;
            }
            // Make sure both lists have the same number of elements
            if (curList.Count != newList.Count)
            {
               // The shorter list is padded with "0", so 1.2 and 1.2.0 compare as equal.
               int numMissing;
               if (curList.Count > newList.Count)
               {
                  numMissing = curList.Count - newList.Count;
                  for (int i = 0; i < numMissing; i++)
                     newList.Add("0");
               }
               else
               {
                  numMissing = newList.Count - curList.Count;
                  for (int i = 0; i < numMissing; i++)
                     curList.Add("0");
               }
            }

            // The first differing component decides the result, and lists with every component
            // equal report no update.
            for (int i = 0; i < curList.Count; i++)
            {
               int cur, newv;
               // Any non-numeric component returns false, for example "2b" in "1.2b", once the
               // components before it are equal.
               if (int.TryParse(curList[i], out cur) && int.TryParse(newList[i], out newv))
               {
                  if (cur > newv)
                  {
                     Log.Instance.Info($"Current version is greater: [{currentVersion}] | [{newVersion}]");
                     return false;
                  }
                  if (newv > cur)
                  {
                     Log.Instance.Info($"New module firmware available: [{currentVersion}] -> [{newVersion}]");
                     return true;
                  }
               }
               else
               {
                  Log.Instance.Error("Error parsing version number.");
                  return false;
               }
            }

            Log.Instance.Info("No new firmware available");
            return false;
         }
         catch (Exception e)
         {
            Log.Instance.Error(e.Message, e);
            return false;
         }
      }

      private IList<string> GetVersionNumbersList(string version)
      {
         try
         {
            // Only leading v or V characters are stripped, so "v1.10.3" gives "1","10","3". ToList
            // returns a List, which lets the caller pad it.
            return version.TrimStart('v', 'V').Split('.').ToList();
         }
         catch (Exception e)
         {
            Log.Instance.Error(e.Message, e);
            return null;
         }
      }

      /// <summary>
      /// Mutable holder of the five published values. The copy constructor lets the shared snapshot
      /// be replaced by a separate instance.
      /// </summary>
      public class EM940Properties
      {
         public EM940Properties() { }
         public EM940Properties(EM940Properties old)
         {
            _productName = old._productName;
            _moduleFirmwareVersion = old._moduleFirmwareVersion;
            _moduleSerialNumber = old._moduleSerialNumber;
            _MikimotoComPort = old._MikimotoComPort;
            _description = old._description;
         }

         public string _productName;
         public string _moduleFirmwareVersion;
         public string _moduleSerialNumber;
         public string _MikimotoComPort;
         public string _description;
      }
   }
}
