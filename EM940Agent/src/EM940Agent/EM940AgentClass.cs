// R9_SW_SVN_TRUNK/new-Common/HostServices/Agents/EM940Agent/EM940AgentClass.cs
using log4net;
using Mono.Options;
using RegistryUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Reflection;        // This gets Type information via reflection
using System.Resources;
using System.Text;
using System.Threading;

using Microsoft.Win32;

using Brimeto.Empower.Agent;
using Brimeto.Empower.Common;

using CustomExtensions;
using Empower.Module.Logging;

using EM940AppRes;

namespace EM940Agent
{
  /// <summary>
  /// This is the main driver for the EM94X_RTH_EXT_10 module.
  /// It demonstrates the steps required when implementing a service based agent.
  /// It handles process command-line arguments, establishes connection to ModuleMgr, and launches the application.
  /// </summary>
  public class EM940AgentClass
  {
    #region -- Internal Member Variables --
    private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    private bool CurrentVbusInSuspend = false;

    private static string PropProductValue = "EM940";
    private static string PropDescriptionValue = EM940AppRes.Strings.PropDescriptionValue;
    private static string FirmwareVersionDefault = EM940AppRes.Strings.DefaultUnavailableValue;
    private static string MikimotoPortNameDefault = EM940AppRes.Strings.DefaultUnknownValue;
    const string MikimotoPortNameLabel = "RTK Radio Com Port";

    const string PropProductName = "Product";
    const string PropDescriptionName = "Description";
    const string PropClassName = "Class";
    const string PropCapabilityName = "Capability";
    const string PropResourcesName = "Resources";
    const string PropResOneName = "Resource.1.Name";
    const string PropResOneType = "Resource.1.Type";
    const string PropResOneUri = "Resource.1.Uri";
    const string PropResOneState = "Resource.1.State";
    const string FirmwareVersionName = "FirmwareVersion";

    const string PropClassValue = "Radio";
    const string PropCapabilityValue = "900/450";
    const string PropResourcesValue = "1";
    const string PropResOneNameValue = "Mikimoto";
    const string PropResOneTypeValue = "0";
    const string PropResOneStateValue = "Active";

    const string NameOfLogFile = "EM940Agent-log.txt";
    const string PathToLogFile = @"%ProgramData%\Brimeto\EMPOWER\Modules\EM94X\Logs";
    #region Registry paths
    const string ContentProviderIndicationsRegPath = @"SOFTWARE\Brimeto\EMPOWER\EM940\";
    const string SetVbusInSuspendRegKey = "SetVbusInSuspend_";
    const string UpdatedFirmwareVersionRegKey = "UpdatedFirmwareVersion_";
    #endregion

    /// <summary>
    /// Structure to map VID and PID to a XML file containing the desired modMan parameters
    /// </summary>
    public struct VidPidMap
    {
      public int VID;
      public int PID;
      public string xmlFile;
    }

    private VidPidMap[] vpMap = new VidPidMap[] {
      new VidPidMap { VID = 0x099E, PID = 0x070B, xmlFile = "AuthEM940.xml"},
    };

    // Module Manager Service Agent
    private AgentAdapter ModManAgent = null;

    // Given
    private int agentToken = 0;                       // Session ID used with the Module Manager Service
    private int modulePID = 0;                        // USB DID of module, retreived from registry with DID/Bay number
    private int moduleVID = 0;
    private int moduleBay = 0;                        // Bay number, zero based

    private string usbInstance = string.Empty;     // Retrieved from registry with DID and bay number
    private string serialNumber = string.Empty;    // Retrieved from registry with DID and Bay number.
    private string manufacturer = string.Empty;    // Retrieved from registry with DID and Bay number.
    private string product = string.Empty;         // Retrieved from registry with DID and Bay number.
    #endregion

    #region member data used by monitor thread
    string MikimotoFirmwareVersion = FirmwareVersionDefault;
    string CurrentUpdatedFirmwareVersion = "";
    string UsbPortA_RegPath = string.Empty;
    const string MikimotoMarkerString = "V";
    string cachedMikimotoPortName = string.Empty;
    string cachedMikimotoFirmwareVersion = string.Empty;
    string MikimotoPortName = MikimotoPortNameDefault;
    string MikimotoInputData = string.Empty;
    System.Threading.AutoResetEvent ComNameChangeEvent = null;
    System.Threading.AutoResetEvent MikimotoVersAvailEvent = null;
    System.Threading.AutoResetEvent TimeToExitEvent = null;
    object accessLock = new Object();
    #endregion

    #region -- Constructors  --
    public EM940AgentClass()
    {
      Empower.Module.Logging.Logging.ConfigureLogging(PathToLogFile, NameOfLogFile);
      Logger.Debug("EM940AgentClass constructor");

      // NOTE: DO NOT set the UICulture on the current thread, just use this init call
      Culture.ConfigureLocale();
    }

    private void Dispose()
    {
      Logger.Debug("Dispose");
    }
    #endregion

    /// <summary>
    /// Implements the application thread
    /// </summary>
    /// <param name="args">Command-line arguments</param>
    public void Run(string[] args)
    {
      // The agent's work runs on its own thread and Run blocks on Join, so the process lives
      // exactly as long as the monitor thread.
      Thread myThread = new Thread(() => {

        StartAndMonitorThread(args);
      });

      myThread.Start();

      myThread.Join();      // Someone has to join
    }

    public void StartAndMonitorThread(string[] args)
    {
      Logger.Debug("Monitor thread starting");
      RegistryMonitor monitor = null;
      RegistryMonitor CpiMonitor = null;
      WaitHandle[] waitHandles = null;
      // Starts true so that if any setup step fails the wait loop is skipped and the finally block
      // still releases whatever was acquired.
      bool TerminateAgent = true;     // You can't assume the thread will terminate naturally

      try
      {
        // Start registry listener on BIOS registry entry for VBUS in suspend
        CurrentVbusInSuspend = GetVbusSuspendSetting();
        // This monitor starts before the command line is parsed, so moduleBay is still 0 at this
        // point and for the first read above.
        CpiMonitor = new RegistryMonitor(RegistryHive.LocalMachine, ContentProviderIndicationsRegPath);
        CpiMonitor.RegChanged += new EventHandler(ContentProviderIndicationsMonitor_RegChanged);
        CpiMonitor.Start();

        #region general setup
        // Sets token, VID, PID, serial number and bay; every step after this depends on them.
        bool ModuleActive = ProcessCommandLine(args);

        if (ModuleActive)
        {
          ModuleActive = ClaimModule();
        }
        #endregion

        if (ModuleActive)
        {
          #region get the device name property
          IModuleStatus ModStatus;

          if (ModManAgent.GetModuleStatus(out ModStatus))
          {
            // Overwrites the static product value with the model of the first USB detail only when
            // the module manager reports at least one.
            if (ModStatus.UsbDetails.Count > 0)
            {
              // There super set of data was not available, so I got the "Model" from the data we do have
              PropProductValue = ModStatus.UsbDetails[0].Model;
            }
          }
          #endregion

          #region configure listeners

          ComNameChangeEvent = new AutoResetEvent(false);
          MikimotoVersAvailEvent = new AutoResetEvent(false);
          TimeToExitEvent = new System.Threading.AutoResetEvent(false);

          // Order matters: WaitAny returns the array index, and the switch below maps 0, 1 and 2
          // to these events. When several are signalled at once, the lowest index wins.
          waitHandles = new WaitHandle[] { ComNameChangeEvent, MikimotoVersAvailEvent, TimeToExitEvent };

          // check if MCU has A interface - ESN differentiates Bay 1 and 2
          String functionIndex = "A";
          String altfunctionIndex = "&1";
          // Example: VID 0x099E and PID 0x070B become "099E" and "070B", so with serial S123 the
          // first path tried is ...FTDIBUS\VID_099E+PID_070B+S123A\0000\Device Parameters.
          UsbPortA_RegPath = ConstructRegKeyPath(moduleVID.ToString("X4"), modulePID.ToString("X4"), serialNumber, functionIndex, altfunctionIndex);
          // Empty when neither function key exists. The port name then keeps its default, so the
          // firmware version is never queried, but properties are still exported.
          if (!string.IsNullOrWhiteSpace(UsbPortA_RegPath))
          {
            monitor = new RegistryMonitor(RegistryHive.LocalMachine, UsbPortA_RegPath);
            monitor.RegChanged += new EventHandler(onRegNameChanged);
            monitor.Start();

            ReadComPortName();
          }

          // set the flag even if there is no Com port interface, so we do the exportProporties first thing in the loop
          ComNameChangeEvent.Set();

          #endregion

          #region more configuration
          // This next call enables airplane mode support and sets up the connection in
          // Windows Settings -> Mobile Hotspot and Connections.
          //
          // It isn't a good idea for an agent which has no GUI elements to try to deal
          // with the state of airplane mode, so in the event airplane mode is enabled
          // the OS will disable this module for us.
          ModManAgent.SetAirplaneModeSupport(true, "EMPOWER RTK Radio Link");
          // Re-read now that the bay is known; the earlier read used bay 0.
          CurrentVbusInSuspend = GetVbusSuspendSetting();
          ModManAgent.SetVbusOnSuspend(CurrentVbusInSuspend);

          // If you are here, you were ok for the first loop
          TerminateAgent = false;

          #endregion
        }

        while (TerminateAgent == false)
        {

          // Blocks with no timeout; only a detach, a port change or a version result wakes the
          // loop.
          int nextEventIndex = WaitHandle.WaitAny(waitHandles);
          Logger.Debug("WaitAny returns: " + nextEventIndex.ToString());

          switch (nextEventIndex)
          {

            case 0: // ComNameChangeEvent.Set();

              lock (accessLock)
              {
                // The version is read only once a real port name is known and no version has been
                // obtained yet, either from the radio or from the registry.
                if (!string.Equals(MikimotoPortNameDefault, MikimotoPortName) &&
                    !string.IsNullOrWhiteSpace(MikimotoPortName))
                {
                  if (string.IsNullOrWhiteSpace(MikimotoFirmwareVersion) ||
                      string.Equals(MikimotoFirmwareVersion, FirmwareVersionDefault))
                  {
                    Logger.Debug("Queueing ReadMikimotoVersion()");
                    // Queued so the monitor thread stays free to see the exit event. One attempt
                    // sleeps about 1830 ms (10+10+1000 to enter command mode, 300 for the query,
                    // 10+10+500 to exit), plus up to 10 × 100 ms retrying the open.
                    ThreadPool.QueueUserWorkItem((c) => {
                      ReadMikimotoVersion();
                    });
                  }
                }
              }
              // Runs on every port event; ExportProperties itself skips publishing when nothing it
              // tracks has changed.
              ExportProperties();
              break;

            case 1: // MikimotoVersAvailEvent.Set();
              Logger.Debug("Queueing ExportProperties()");
              ThreadPool.QueueUserWorkItem((c) => {
                ExportProperties();
              });
              break;

            case 2: // TimeToExitEvent.Set();
            // Any other WaitAny result also ends the loop.
            default:
              TerminateAgent = true;
              break;
          } // End switch statement
        }
      } // Put this here to catch any unhandled exceptions
      catch (Exception ex)
      {
        Logger.Error("Error in Monitor thread" + ex.ToString());
        TerminateAgent = true;
      }
      finally
      {
        // Registry monitors are stopped before the events their callbacks signal are disposed.
        if (monitor != null)
        {
          monitor.Stop();
          monitor.Dispose();
        }

        if (CpiMonitor != null)
        {
          CpiMonitor.Stop();
          CpiMonitor.Dispose();
        }

        if (ComNameChangeEvent != null)
        {
          ComNameChangeEvent.Dispose();
        }

        if (MikimotoVersAvailEvent != null)
        {
          MikimotoVersAvailEvent.Dispose();
        }

        if (TimeToExitEvent != null)
        {
          TimeToExitEvent.Dispose();
        }

        if (ModManAgent != null)
        {
          #region Release the module
          // The claim is released before the adapter is disposed, and the field is cleared so
          // nothing reuses the disposed adapter.
          ModManAgent.Release();
          // Disposing of the underlying Proxy is important to cleanup the connection
          // to the ModuleMgr.
          ModManAgent.Dispose();
          ModManAgent = null;
          #endregion

        }

      } // End try/catch/finally

      Logger.Debug("Monitor thread exiting");

    }

    /// <summary>
    /// Reads SetVbusInSuspend_&lt;bay&gt; from the 64-bit registry view; bay 1 reads
    /// "SetVbusInSuspend_1". Any nonzero value means true.
    /// </summary>
    private bool GetVbusSuspendSetting()
    {
      int Value = 0;
      RegistryKey hklmHive = null;
      RegistryKey subkey = null;
      try
      {
        hklmHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        subkey = hklmHive.OpenSubKey(ContentProviderIndicationsRegPath, false);
        if (subkey != null)
        {
          // A missing value unboxes null and throws, as does a value that is not a DWORD; both are
          // caught and give false.
          Value = (int)subkey.GetValue(SetVbusInSuspendRegKey + moduleBay.ToString());
        }
      }
      catch (Exception ex)
      {
        Logger.Debug("SetVbusInSuspend Reg Key is not available: " + ex.ToString());
      }
      if (subkey != null)
      {
        subkey.Close();
      }
      if (hklmHive != null)
      {
        hklmHive.Close();
      }

      return Value != 0;
    }

    /// <summary>
    /// Returns "" when the key is missing and null when only the value is missing, since casting
    /// null to string does not throw.
    /// </summary>
    private string GetFirmwareVersionUpdate()
    {
      string FwVersion = "";
      RegistryKey hklmHive = null;
      RegistryKey subkey = null;
      try
      {
        hklmHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        subkey = hklmHive.OpenSubKey(ContentProviderIndicationsRegPath, false);
        if (subkey != null)
        {
          FwVersion = (string)subkey.GetValue(UpdatedFirmwareVersionRegKey + moduleBay.ToString());
          subkey.Close();
        }
      }
      catch (Exception ex)
      {
        Logger.Debug("UpdatedFirmwareVersion Reg Key is not available: " + ex.ToString());
      }
      if (hklmHive != null)
      {
        hklmHive.Close();
      }

      return FwVersion;
    }
    /// <summary>
    /// Fires for changes under the EM940 settings key. The suspend setting is pushed to the module
    /// manager only when it differs from the last one sent.
    /// </summary>
    private void ContentProviderIndicationsMonitor_RegChanged(object sender, EventArgs e)
    {
      bool VbusRegistrySetting = GetVbusSuspendSetting();

      if (CurrentVbusInSuspend != VbusRegistrySetting)
      {
        CurrentVbusInSuspend = VbusRegistrySetting;
        // No adapter before the claim or after the release; the claim sends the setting itself.
        ModManAgent?.SetVbusOnSuspend(CurrentVbusInSuspend);
      }

      string FwVersionRegistrySetting = GetFirmwareVersionUpdate();
      if (CurrentUpdatedFirmwareVersion != FwVersionRegistrySetting)
      {
        CurrentUpdatedFirmwareVersion = FwVersionRegistrySetting;
        // An empty or absent value never clears a version already held; only a non-empty one
        // replaces it and is republished.
        if (!string.IsNullOrEmpty(CurrentUpdatedFirmwareVersion))
        {
          MikimotoFirmwareVersion = FwVersionRegistrySetting;
          ExportProperties();
        }
      }
    }

    /// <summary>
    /// Opens the key writable but never creates it; returns false when the key is absent or the
    /// write throws.
    /// </summary>
    private bool SetFirmwareUpdateVersion(string version)
    {
      bool Result = false;
      RegistryKey hklmHive = null;
      RegistryKey subkey = null;
      try
      {
        hklmHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        subkey = hklmHive.OpenSubKey(ContentProviderIndicationsRegPath, true);
        if (subkey != null)
        {
          subkey.SetValue(UpdatedFirmwareVersionRegKey + moduleBay.ToString(), version);
          subkey.Close();
          Result = true;
        }
      }
      catch (Exception ex)
      {
        Logger.Debug("SetFirmwareUpdateVersion Reg Key is not available: " + ex.ToString());
      }
      if (hklmHive != null)
      {
        hklmHive.Close();
      }

      return Result;
    }

    /// <summary>
    /// Looks up the FTDI bus instance for the given function suffix, falling back to the
    /// alternative suffix. Returns an empty string when neither key exists or the lookup throws.
    /// </summary>
    public string ConstructRegKeyPath(string VID, string PID, string serNum, string functionIndex, string altfunctionIndex)
    {
      string ManRegPath = string.Empty;
      RegistryKey subkey = null;
      try
      {
        // look for the regular function index first
        ManRegPath = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS\VID_" + VID + @"+PID_" + PID + @"+" + serNum + functionIndex + @"\0000\Device Parameters";
        subkey = Registry.LocalMachine.OpenSubKey(ManRegPath);
        if (subkey == null)
        {
          // did not find regular function index, look for the alternative
          ManRegPath = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS\VID_" + VID + @"+PID_" + PID + @"+" + serNum + altfunctionIndex + @"\0000\Device Parameters";
          subkey = Registry.LocalMachine.OpenSubKey(ManRegPath);
          if (subkey == null)
          {
            ManRegPath = string.Empty;
          }
        }
      }
      catch (Exception ex)
      {
        Logger.ErrorFormat("ERROR: Unable to open {0}\r\n{1}", ManRegPath, ex.GetBaseException().ToString());
      }
      finally
      {
        if (subkey != null)
        {
          subkey.Close();
        }
      }
      return ManRegPath;
    }

    /// <summary>
    /// Processes the Command-line arguments given to this process and sets
    /// the internal variables.
    /// </summary>
    /// <param name="args">Command-line parameters</param>
    /// <returns>True if command-line parameters are valid, otheriwse False.</returns>
    public bool ProcessCommandLine(string[] args)
    {
      if (ParseCmdLine(args) == false)
      {
        Logger.ErrorFormat("ERROR: invalid command line arguments {0}", args);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Establishes a conenction to the ModuleManger (ModMan) and CLAIMS the module.
    /// </summary>
    public bool ClaimModule()
    {
      // Fails without contacting the module manager when the VID/PID pair has no entry in vpMap.
      bool Active = false;

      // Here is how we read the expected verification string
      string verifyString = ReadXmlFromResource(moduleVID, modulePID);

      if (string.IsNullOrEmpty(verifyString))
      {
        Logger.Error("ERROR: Unsupported VID/PID 0x" + moduleVID.ToString("X4") + "/0x" + modulePID.ToString("X4"));
        return Active;
      }

      // Establish connection to ModuleManagerService
      if (EstablishConnectionToModMan(verifyString) == false)
      {
        Logger.Error("ERROR: cannot connect to ModMan server");
      }
      else
      {
        Logger.Debug("Connected to ModMan service");
        Active = true;
      }

      return Active;
    }

    /// <summary>
    /// The parameters shadow the fields of the same name. Returns an empty string when no map entry
    /// matches.
    /// </summary>
    public string ReadXmlFromResource(int moduleVID, int modulePID)
    {
      string xmlFile = string.Empty;
      foreach (VidPidMap entry in vpMap)
      {
        if ((entry.VID == moduleVID) && (entry.PID == modulePID))
        {
          xmlFile = GetStringFromResourceFile(entry.xmlFile);
          break;
        }
      }

      return xmlFile;
    }

    public string GetStringFromResourceFile(string resourceFileName)
    {
      string fileText = string.Empty;
      // The manifest name is the default namespace plus the file name, e.g.
      // "EM940Agent.AuthEM940.xml". When no such resource exists the stream is null and the
      // StreamReader constructor throws ArgumentNullException.
      using (Stream stream = this.GetType().Assembly.GetManifestResourceStream("EM940Agent."+resourceFileName))
      {
        using (StreamReader reader = new StreamReader(stream))
        {
          fileText = reader.ReadToEnd();
        }
      }
      return fileText;
    }

    /// <summary>
    /// Establish a connection to the ModuleManager (ModMan).
    /// 
    /// This connection is necessary to be able to notify ModMan of module changes (attach, detach), etc.
    /// </summary>
    public bool EstablishConnectionToModMan(string verifyString)
    {

      Logger.Debug("EstablishConnectionToModMan");
      bool success = false;

      // Create CLR proxy
      ModManAgent = new AgentAdapter(agentToken);        // Session ID used in communication with ModMan

      // Hook-up the event handlers

      ModManAgent.ModuleDetached += new EventHandler<EventArgs>(ModManAgent_ModuleDetachedEvent);
      ModManAgent.PoweredOn += new EventHandler<EventArgs>(ModManAgent_PostPowerOnEvent);
      ModManAgent.PoweringOff += new EventHandler<EventArgs>(ModManAgent_PrePowerOffEvent);

      ModManAgent.StateChanging += new EventHandler<ModuleBayStateChangingEventArgs>(ModManAgent_StateChangingEvent);
      ModManAgent.StateChanged += new EventHandler<ModuleBayStateChangedEventArgs>(ModManAgent_StateChangedEvent);

      // Connect to the ModuleManagerService
      // MUST pass along the expected "verifyString" to be sure the module's VID & PID match our expectation that the correct module is attached and an XML file was used to define the module
      ModErrorCode rslt = ModErrorCode.MOD_ERROR;
      try
      {
        // Anything other than MOD_OK counts as failure, including an exception, which leaves rslt
        // at MOD_ERROR.
        rslt = ModManAgent.ClaimModule(verifyString);
        if (rslt == ModErrorCode.MOD_OK)
        {
          success = true;
        }
      }
      catch (Exception ex)
      {
        Logger.Error("ClaimModule error: " + ex.Message);
      }

      Logger.Debug("ClaimModule result: " + rslt.ToString());

      return success;
    }

    /// <summary>
    /// Publishes only when the port name or firmware version differs from the last published pair,
    /// so a change to any other property alone is not pushed.
    /// </summary>
    public void ExportProperties()
    {
      Logger.Debug("ExportProperties");
      try
      {
        lock (this.accessLock)
        {
          // Set a different name letting the user know this is the 400-only module
          // We can detect this by the existence of the "BAY#" text in the ESN. This will
          // not exist for 900-400 or 900-only units
          if (this.serialNumber.Length >= 3 && this.serialNumber.Substring(0, 3) == "BAY")
          {
            PropDescriptionValue = EM940AppRes.Strings.PropDescriptionValue400Only;
          }

          if (!string.Equals(cachedMikimotoPortName, MikimotoPortName) ||
              !string.Equals(cachedMikimotoFirmwareVersion, MikimotoFirmwareVersion))
          {
            var MyProperties = new Dictionary<string, string> {
              { PropProductName,      PropProductValue      },
              { PropDescriptionName,  PropDescriptionValue  },
              { PropClassName,        PropClassValue        },
              { PropCapabilityName,   PropCapabilityValue   },
              { PropResourcesName,    PropResourcesValue    },
              { PropResOneName,       PropResOneNameValue   },
              { PropResOneType,       PropResOneTypeValue   },
              { PropResOneUri,        MikimotoPortName      },
              { PropResOneState,      PropResOneStateValue  },
              { MikimotoPortNameLabel, MikimotoPortName      },
              { FirmwareVersionName, MikimotoFirmwareVersion      },
            };

            ModManAgent.SetProperties(MyProperties);

            // The cache is updated only once SetProperties has succeeded.
            cachedMikimotoPortName = MikimotoPortName;
            cachedMikimotoFirmwareVersion = MikimotoFirmwareVersion;
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Error("ExportProperties error: " + ex.Message);
      }
    }

    public void DeleteProperties()
    {
      Logger.Debug("DeleteProperties");
      ModManAgent.ClearProperties();
    }

    #region -- Event handlers --
    private void ModManAgent_PrePowerOffEvent(object sender, EventArgs e)
    {
      Logger.Debug("PrePowerOff Event");
    }

    private void ModManAgent_PostPowerOnEvent(object sender, EventArgs e)
    {
      Logger.Debug("PostPowerOn Event");
    }

    /// <summary>
    /// Raised by the adapter; signalling the exit event ends the wait loop, whose finally block
    /// then releases the module.
    /// </summary>
    private void ModManAgent_ModuleDetachedEvent(object sender, EventArgs e)
    {
      // The monitor thread keeps listening until we send it the command to stop
      Logger.Debug("ModuleDetached Event");
      TimeToExitEvent.Set();
    }

    private void ModManAgent_StateChangingEvent(object sender, ModuleBayStateChangingEventArgs e)
    {
      Logger.DebugFormat("State Changing: {0} --> {1}", Enum.GetName(typeof(ModuleStatus.DetailedState), e.CurrentState), Enum.GetName(typeof(ModuleStatus.DetailedState), e.PendingState));
    }

    private void ModManAgent_StateChangedEvent(object sender, ModuleBayStateChangedEventArgs e)
    {
      Logger.DebugFormat("State Changed: {0} --> {1}", Enum.GetName(typeof(ModuleStatus.DetailedState), e.PreviousState), Enum.GetName(typeof(ModuleStatus.DetailedState), e.CurrentState));
    }
    #endregion


    #region --  Command-Line Parameter Parsing  --
    public bool ParseCmdLine(string[] args)
    {
      bool rslt = true;

      // PID and VID are parsed as base 16, so "070B" gives 0x070B (1803). Convert.ToInt32 with
      // base 16 also accepts a leading "0x".
      OptionSet options = new OptionSet()
      {
                // Given
        { "t|token=", "the token used on all communication with the server", (int v) => agentToken = v},
                { "p|pid=", "the PID of the module", (string v) => modulePID = Convert.ToInt32(v, 16)},
                { "v|vid=", "the VID of the module", (string v) => moduleVID = Convert.ToInt32(v, 16)},
                { "i|instance=", "the USB instance", v => usbInstance = v },
                { "s|serialnumber=", "the serial number of the module", v => serialNumber = v},
                { "m|manufacturer=", "the manufacturer of the module", v => manufacturer = v},
                { "o|product=", "the product or model of the module", v => product = v},

                // The bay
                { "b|bay=", "the module bay", (int v) => moduleBay = v},
      };

      try
      {
        options.Parse(args);
      }
      catch (OptionException e)
      {
        Logger.Error("Parse error: " + e.Message);
        rslt = false;
      }

      // Show inputs
      Logger.Info(" Parsed input:");
      Logger.Info("        Token: 0x" + agentToken.ToString("X8"));
      Logger.Info("          PID: 0x" + modulePID.ToString("X4"));
      Logger.Info("          VID: 0x" + moduleVID.ToString("X4"));
      Logger.Info(" Usb Instance: " + usbInstance);
      Logger.Info(" SerialNumber: " + serialNumber);
      Logger.Info(" Manufacturer: " + manufacturer);
      Logger.Info("Product model: " + product);
      Logger.Info("   Module bay: " + moduleBay.ToString());

      return rslt;
    }
    #endregion

    #region Detect COM Port Name Change
    /// <summary>
    /// handler for change com port name
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void onRegNameChanged(object sender, EventArgs e)
    {
      ReadComPortName();
    }

    //
    //  Helper Functions
    private void ReadComPortName()
    {
      RegistryKey subkey;
      string comName = string.Empty;
      subkey = Registry.LocalMachine.OpenSubKey(UsbPortA_RegPath, false);
      if (subkey != null)
      {
        comName = (string)subkey.GetValue("PortName");
        subkey.Close();
      }

      lock (accessLock)
      {
        if (!string.IsNullOrWhiteSpace(comName))
        {
          if (string.Compare(MikimotoPortName, comName) != 0)
          {
            MikimotoPortName = comName;
            ComNameChangeEvent.Set();
          }
        }
      }
    }
    #endregion

    #region Mikimoto Version Reading
    /// <summary>
    /// Runs on a SerialPort worker thread and appends each chunk to the shared buffer.
    /// Encoding.ASCII turns bytes above 0x7F into '?'.
    /// </summary>
    private void comPortDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      SerialData eventType = e.EventType;
      if (eventType == System.IO.Ports.SerialData.Chars)
      {
        SerialPort sp = (SerialPort)sender;
        int length = sp.BytesToRead;
        byte[] buf = new byte[length];
        sp.Read(buf, 0, length);

        string temp = Encoding.ASCII.GetString(buf);
        lock (accessLock)
        {
          MikimotoInputData += temp;
        }
      }
    }

    /// <summary>
    /// The entire received text, not a substring, becomes the firmware version. The marker test
    /// here is case-sensitive, unlike the caller's check.
    /// </summary>
    public bool ExtractVersionString(string s)
    {
      bool FoundVersionString = false;
      Logger.Debug("Src string: " + s);
      // Scan all the text for the string we have to work with
      if (s.Contains(MikimotoMarkerString))
      {
        Logger.Info("Mikimoto Firmware Version: '" + s + "'");
        MikimotoFirmwareVersion = s;
        FoundVersionString = true;
      }
      else
      {
        Logger.Debug("No Mikimoto marker string found");
      }

      return FoundVersionString;
    }

    /// <summary>
    /// Opens at 8N1 with no handshake and RTS low. Returns null on any failure, closing a port that
    /// was constructed but failed to open.
    /// </summary>
    SerialPort OpenThePort(string portName, int baudRate)
    {
      SerialPort sp = null;
      try
      {
        sp = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
        sp.DataReceived += new SerialDataReceivedEventHandler(comPortDataReceived);

        sp.Handshake = Handshake.None;
        sp.RtsEnable = false;
        sp.Open();
      }
      catch (Exception ex)
      {
        Logger.Error("SerialPort open error " + ex.ToString());
      }
      finally
      {
        if (sp != null && sp.IsOpen == false)
        {
          sp.Close();
          sp = null;
        }
      }

      return sp;
    }

    /// <summary>
    /// Three '+' sent 10 ms apart, then a 1 s wait before anything else is sent; about 1020 ms in
    /// all.
    /// </summary>
    public void SendEscapeEnterCommandMode(SerialPort sp)
    {
      Logger.Debug("Sending Escape sequence to ENTER command mode...");
      sp.Write("+");
      Thread.Sleep(10);
      sp.Write("+");
      Thread.Sleep(10);
      sp.Write("+");
      Thread.Sleep(1000);
    }

    public void SendEscapeExitCommandMode(SerialPort sp)
    {
      Logger.Debug("Sending Escape sequence to EXIT command mode...");
      sp.Write("-");
      Thread.Sleep(10);
      sp.Write("-");
      Thread.Sleep(10);
      sp.Write("-");
      Thread.Sleep(500);
    }

    public void SendQueryVersionCmd(SerialPort sp)
    {
      Logger.Debug("Sending cmd 'SL%V?'");
      // The reply is collected by comPortDataReceived during the 300 ms sleep; that sleep is the
      // only window the caller allows for it.
      sp.Write("SL%V?\r\n");
      Thread.Sleep(300);
    }

    // if we return false the caller needs try a different baudRate
    public bool ReadMikimotoVersionString(int baudRate)
    {
      bool FoundVersionString = false;
      SerialPort sp = null;
      try
      {
        // pass++ < 10 tests before incrementing, so the body runs for pass 1 through 10: up to ten
        // open attempts, 100 ms apart.
        for (int pass = 0; pass++ < 10;)
        {
          MikimotoInputData = string.Empty;
          sp = OpenThePort(MikimotoPortName, baudRate);
          if (sp != null && sp.IsOpen == true)
          {
            Logger.DebugFormat("Port is OK at loop {0}", pass.ToString());
            break;
          }
          else
          {
            if (sp != null)
            {
              sp.Close();
            }
            sp = null;
            Thread.Sleep(100);
          }
        }

        // If port is open after attempts
        if (sp != null)
        {
          SendEscapeEnterCommandMode(sp);
          // Cleared after the escape sequence so the module's reply to it cannot be mistaken for
          // the version response.
          lock (accessLock)
          {
            MikimotoInputData = string.Empty;
          }

          SendQueryVersionCmd(sp);
          if (MikimotoInputData.Contains(MikimotoMarkerString, StringComparison.OrdinalIgnoreCase))
          {
            FoundVersionString = ExtractVersionString(MikimotoInputData);
          }
          else
          {
            Logger.Debug("Version string not found. Try next baud rate...");
          }
          SendEscapeExitCommandMode(sp);
        }
      }
      catch (Exception ex)
      {
        Logger.Error("SerialPort error: " + ex.ToString());
      }
      finally
      {
        if (sp != null)
        {
          if (sp.IsOpen == true)
          {
            sp.Close();
          }
        }
        // Cleared on every exit path so a later attempt starts with an empty buffer.
        MikimotoInputData = string.Empty;
      }
      return FoundVersionString;
    }

    // Called on a separate thread when no version exists
    public void ReadMikimotoVersion()
    {
      bool FoundVersion = false;
      // Rates are tried in order until one yields a version; only 115200 is listed.
      int[] baudRates = { 115200 };
      try
      {
        foreach (int b in baudRates)
        {
          Logger.Debug("Checking baud " + b.ToString());
          FoundVersion = ReadMikimotoVersionString(b);
          if (FoundVersion == true)
          {
            break;
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Error("Mikimoto version read thread: " + ex.ToString());
      }

      if (FoundVersion == true)
      {
        // Set before the registry write so that, if the write raises a change notification, the
        // handler sees no difference and does not export again.
        CurrentUpdatedFirmwareVersion = MikimotoFirmwareVersion;
        try
        {
          MikimotoVersAvailEvent.Set();
        }
        catch (ObjectDisposedException)
        {
          // The module was detached meanwhile: there is no loop left to export.
        }
      }
      else
      {
        CurrentUpdatedFirmwareVersion = "";
      }
      // Also runs on failure, writing "" so the stored per-bay version is cleared.
      SetFirmwareUpdateVersion(CurrentUpdatedFirmwareVersion);
    }
    #endregion
  }
}
