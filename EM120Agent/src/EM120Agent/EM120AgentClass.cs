using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Mono.Options;
using System.Reflection;
using Microsoft.Win32;

using RegistryUtils;
using Brimeto.Empower.Agent;
using static Brimeto.Empower.Common.ModuleStatus;

namespace EM120Agent
{
	using Empower.Module.Logging;
	using CustomExtensions;

	/// <summary>
	/// Claims the module, watches its USB registry key for the serial port name, reads the firmware
	/// version over that port and pushes the device properties.
	/// </summary>
	public class EM120AgentClass
	{
//-----------------------------------------------------
// Constants and Member Variables
//-----------------------------------------------------
#region Constants
		private const string CirronetCOMPort					= "Cirronet Com Port";
		private const string Product							= "Product";
		private const string Description						= "Description";
		private const string Class								= "Class";
		private const string Capability							= "Capability";
		private const string Resources							= "Resources";
		private const string ResourceName						= "Resource.1.Name";
		private const string ResourceType						= "Resource.1.Type";
		private const string ResourceURI						= "Resource.1.Uri";
		private const string ResourceState						= "Resource.1.State";
		private const string FirmwareVersion					= "FirmwareVersion";

		private const string PROD								= "EM120";
        private static string DESC = EM120AppRes.Strings.PropDescriptionValue;
		private static string FIRMWARE_UNAVAILABLE				= EM120AppRes.Strings.DefaultUnavailableValue;
		private static string COMPORT_UNKNOWN					= EM120AppRes.Strings.DefaultUnknownValue;

		private const string CLASS								= "Radio";
		private const string MANUFACTURER						= "Cirronet";
		private const string NONCRITICAL						= "1";
		private const string VENDOR								= "Cirronet";
		private const string ATTACHED							= "0";
		private const string STATE								= "Active";
		
		private static readonly log4net.ILog					log		= log4net.LogManager.GetLogger(
																			System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		private const string LogFilename						= "em120Agent-log.txt";
		private const string LogPath							= @"%ProgramData%\Brimeto\EMPOWER\Modules\EM12X\Logs";
#endregion
		
		// Individual Empower Module (AgentAdapter) Variables
		private AgentAdapter agentAdapter						= null;			

		private int										_agentToken				= 0;
		private int										_modVID					= 0;
		private int										_modPID					= 0;
		private int										_baudRate				= 0;
		/// <summary>
		/// The number of characters skipped after "EVT" before the version text starts.
		/// </summary>
		private int										_minorVersionTrimDigits	= 4;		

		private string									_serNum					= string.Empty;
		private string									_modType				= string.Empty;	
		private string									_modClass				= string.Empty;
		private string									_comment				= string.Empty;
		private string									_regKeyPath				= string.Empty;

		/// <summary>
		/// Holds the serial port name read from the registry. It starts at the "unknown" text,
		/// which the main loop treats as "no port yet".
		/// </summary>
		private string									_comPortName			= COMPORT_UNKNOWN;
		/// <summary>
		/// Starts at the "unavailable" text. Case 0 of the main loop reads the version only while
		/// it is empty or still this value.
		/// </summary>
		private string									_firmwareVersion		= FIRMWARE_UNAVAILABLE;
		/// <summary>
		/// Guards the port name, the firmware version and the last exported values across the main
		/// loop, the thread-pool work items and the registry monitor thread.
		/// </summary>
		private object									_devMgmtMutex			= new object();

		/// <summary>
		/// The values sent by the last SetProperties call, kept so that unchanged properties are
		/// not sent again.
		/// </summary>
		private string									_lastComPortSet			= string.Empty; 
		private string									_lastFirmwareSet		= string.Empty;
		/// <summary>
		/// Filled by sp_DataReceived on the serial event thread and read by the version query after
		/// its sleeps.
		/// </summary>
		private string									_rcvdVersion			= string.Empty;
		
		// WIT radio
		private const string WIT24								= "WIT24";
		
		// Synchronization objects (thread-safe)
		AutoResetEvent autoEvents_VerifyRadio, autoEvents_ExportProps, autoEvents_Shutdown; 
		
		// M120/Serial Port Shim Driver Data
		public struct VidPidMap
		{
			public int VID;
			public int PID;
			public string xmlFile;
		}
		
		/// <summary>
		/// Only a matching VID/PID pair gets a claim document. Any other pair makes ClaimModule
		/// fail.
		/// </summary>
		private VidPidMap[] _vidPidMapTable = 
		{
			new VidPidMap() {VID = 0x09AD, PID = 0x0701, xmlFile = "Brimeto.Modules.EM12X.In-Vehicle.wml"},
		};

//-----------------------------------------------------
// Constructor
//-----------------------------------------------------
		public EM120AgentClass()
		{
			// Logging is configured before the first log call so that the rolling file appender is
			// already attached.
			Logging.ConfigureLogging(LogPath, LogFilename);
			log.Debug("EM120AgentClass() - constructor entered");

			// This requests the users Windows prefered culture and loads the localized
			// Resource-File for the module. For a successful localization the documents
			// repository needs to be prepared by Making the resource language files by a
			// GetResLanguageMap.bat correctly. If there is no valid resource language file, 
			// the module uses the EM120AppRes.en-US.dll
			EM120AppRes.Culture.ConfigureLocale();
		}

//-----------------------------------------------------
// Run
//-----------------------------------------------------
        /// <summary>
        /// entry point for program executable - creates and runs all of the necessary worker threads.
        /// </summary>
        /// <param name="args"></param>
        public void Run(string[] args)
		{
			Thread agentThread = new Thread(delegate()
			{
				StartAndMonitorThread(args);
			});
			agentThread.Start();
			// Blocks the caller until the agent loop ends.
			agentThread.Join();
		}

//-----------------------------------------------------
// StartAndMonitorThread
//-----------------------------------------------------
        /// <summary>
        /// main loop which handles thread coordination and radio monitoring
        /// </summary>
        /// <param name="args">commandline arguments from the program executable</param>
        public void StartAndMonitorThread(string[] args)
		{
			log.Debug("StartAndMonitorThread() -- starting Agent...");
			RegistryMonitor regKeyMonitor = null;
			WaitHandle[] events = null;

			bool loopBreak = true;
			
			try
			{
				// With no valid arguments or a failed claim, nothing is created and only the
				// finally block runs.
				if (ProcessCommandLine(args))
				{
					if (ClaimModule())
					{						
						// Wait for 'Registry' events or a shutdown from the Module Manager...
						autoEvents_Shutdown = new AutoResetEvent(false);
						// The events must exist before the registry monitor starts, because its
						// handler sets autoEvents_VerifyRadio.
						autoEvents_VerifyRadio = new AutoResetEvent(false);
						autoEvents_ExportProps = new AutoResetEvent(false);
						
						// The order fixes the indexes used in the switch below. When several
						// events are set, WaitAny returns the lowest index, so VerifyRadio wins.
						events = new WaitHandle[] { autoEvents_VerifyRadio, autoEvents_ExportProps, autoEvents_Shutdown };

						// The "08" key is tried first, then "09". The result is empty when neither
						// exists, and then no monitor is started.
						_regKeyPath = ConstructRegKeyPath(_modVID.ToString("X4"), _modPID.ToString("X4"), _serNum, "08", "09");
						
						// Create ONLY one Registry Key Monitor (shouldn't be anymore than that needed to monitor)...								
						if (!String.IsNullOrWhiteSpace(_regKeyPath))
						{
							regKeyMonitor = new RegistryMonitor(RegistryHive.LocalMachine, _regKeyPath);
							regKeyMonitor.RegChanged += new EventHandler(OnRegChanged);
							// The monitor starts before the first read, so a change made just
							// after the read is not missed.
							regKeyMonitor.Start();

							// Need to read the _comport value which is under the function index 0x08 (set the _comPortName)...
							updateComPortRegValue();							
						}
						
						// Forces one pass through case 0 even if the port value never changes, so
						// the properties are exported at least once.
						autoEvents_VerifyRadio.Set();
						
						// Pass in our communication channel here
						agentAdapter.SetAirplaneModeSupport(true, CirronetCOMPort);
						
						// now we're ready...
						loopBreak = false;
	
						while (!loopBreak)
						{
						  // Pickup the different events to signal a value change or a shutdown...
						  int eventNumber = WaitHandle.WaitAny(events);
						  log.Debug("eventHandlerCount " + eventNumber.ToString());
						  switch (eventNumber)
						  {
								// This is the dedicated, per module, Registry Key path...
								case 0:										
								{
									// A version read is queued only once the port name is known
									// and no version has been read yet. After a successful read, a
									// later port change never triggers another read.
									// ExportProperties below runs on every pass.
									lock (_devMgmtMutex)
									{		
										// Validate that the com port value has been read from the registry...
										if (!string.Equals(COMPORT_UNKNOWN, _comPortName) && !String.IsNullOrWhiteSpace(_comPortName))
										{
											if (string.IsNullOrWhiteSpace(_firmwareVersion) || string.Equals(_firmwareVersion, FIRMWARE_UNAVAILABLE)) // If this is our first time through or if we had an error on our first time through
											{
												log.Debug("calling ReadCirronetVersion");
												ThreadPool.QueueUserWorkItem(ReadCirronetVersionAsyncStub);
											}
										}
									}
									
									// Guaranteed Export Properties be called; period..
									ExportProperties();
								}
								break;
								
								case 1:
								{
									log.Debug("calling ReadCirronetVersion");
									// The version read sets this event when it succeeds. Exporting
									// on the thread pool keeps the wait loop free.
									ThreadPool.QueueUserWorkItem(ExportPropertiesAsyncStub);
								}
								break;

								case 2:
								// Index 2 is the shutdown event. Any other value also ends the
								// loop.
								default:
								{
									loopBreak = true;
								}
								break;
						  }
						}
					}
				} 
			} 
			catch (Exception e) 
			{
				// Any exception, including one from the claim or the resource read, ends the
				// agent. The finally block still releases everything.
				log.Error("StartAndMonitorThread() --Exception occurred: " + e.ToString());
				loopBreak = true;
			} 
			finally 
			{
				// the following will release the module
				if (regKeyMonitor != null)
				{
					// The monitor is stopped before the events are disposed, because its handler
					// sets one of them.
					regKeyMonitor.Stop();
					regKeyMonitor.Dispose();
				}
				if (autoEvents_Shutdown != null)
					autoEvents_Shutdown.Dispose();
				if (autoEvents_VerifyRadio != null)
					autoEvents_VerifyRadio.Dispose();
				if (autoEvents_ExportProps != null)
					autoEvents_ExportProps.Dispose();

				if (agentAdapter != null)
				{
					// The module is released to the Module Manager before the adapter is disposed.
					agentAdapter.Release();
					agentAdapter.Dispose();
					agentAdapter = null;
				}
			}

			log.Debug("StartAndMonitorThread() -- Exiting Agent");
		}

//-----------------------------------------------------
// ConstructRegKeyPath
//-----------------------------------------------------
        /// <summary>
        /// Builds up the registry path to the com and event port resources using the VID/PID/Serial Number and Function Index
        /// </summary>
        /// <param name="VID">associated radio</param>
        /// <param name="PID">associated radio</param>
        /// <param name="serNum">associated radio</param>
        /// <param name="functionIndex">associated radio</param>
        /// <param name="altfunctionIndex">associated radio</param>
        /// 
        public string ConstructRegKeyPath(string VID, string PID, string serNum, string functionIndex, string altfunctionIndex)
		{
			string regKeyPath = string.Empty;
			RegistryKey regKeyRead = null;

			try
			{

				// For example, VID "09AD", PID "0701", serial "ABC" and index "08" give
				// SYSTEM\CurrentControlSet\Enum\USB\VID_09AD&PID_0701\ABC08&0000.
				regKeyPath = @"SYSTEM\CurrentControlSet\Enum\USB\" + "VID_" + VID + "&" + "PID_" + PID + @"\" + serNum +  functionIndex + "&0000";

				regKeyRead = Registry.LocalMachine.OpenSubKey(regKeyPath);

				if (regKeyRead == null)
				{
					regKeyPath = @"SYSTEM\CurrentControlSet\Enum\USB\" + "VID_" + VID + "&" + "PID_" + PID + @"\" + serNum +  altfunctionIndex + "&0000";
					regKeyRead = Registry.LocalMachine.OpenSubKey(regKeyPath);

					if (regKeyRead == null)
						regKeyPath = string.Empty;
				}
			}
			catch (Exception e)
			{
				// If opening a key throws, the path last built is returned, not an empty string.
				log.ErrorFormat("ConstructRegKeyPath() -- Exception reading: {0} : {1}.", regKeyPath, e.GetBaseException().ToString());
			}
			finally
			{
				if (regKeyRead != null)
					regKeyRead.Close();
			}

			return regKeyPath;
		}

//-----------------------------------------------------
// ProcessCommandLine
//-----------------------------------------------------
        /// <summary>
        /// Gets the commandline arguments specified for the launched agent
        /// </summary>
        /// <param name="args">commandline arguments from program exe</param>
        /// <returns>success/failure flag</returns>
        public bool ProcessCommandLine(string[] args)
		{
			if (!ParseCmdLine(args))
			{
				log.ErrorFormat("ProcessCommandLine() -- Invalid COMMAND LINE PARAMS: {0}.", args);
				return false;
			}
			
			return true;
		}

//-----------------------------------------------------
// ClaimModule
//-----------------------------------------------------
        /// <summary>
        /// selects the appropriate module driver
        /// </summary>
        /// <returns>true when the module was claimed</returns>
        public bool ClaimModule()
		{
			bool bStatus = false;
			string verifyString = string.Empty;
			
			// Empty means the VID/PID pair is not in _vidPidMapTable.
			verifyString = ReadXmlFromResource(_modVID, _modPID);
			
			if (String.IsNullOrEmpty(verifyString))
			{
				log.Error("ClaimModule() -- Failed to find VID: 0x" 
					+ _modVID.ToString("X4")
					+ " and/or PID: 0x" + _modPID.ToString("X4"));
				return bStatus;
			}
			
			if(!EstablishConnectionToModMan(verifyString))
			{			
				log.Error("ClaimModule() -- Unable to establish connection with Module Manager.Exiting...");
			}
			else
			{
				log.Debug("ClaimModule() -- System Resource successfully claimed.");
				bStatus = true;
			}
			
			return bStatus;
		}

//-----------------------------------------------------	
// ReadXmlFromResource
//-----------------------------------------------------
        /// <summary>
        /// reads the verbiage from a resource stream
        /// </summary>
        /// <param name="moduleVID">determines the match criteria for grabbing/verifying different resource files</param>
        /// <param name="modulePID">""</param>
        /// <returns>resource file or empty string (on failure)</returns>
		public string ReadXmlFromResource(int moduleVID, int modulePID)
		{
			string xmlString = string.Empty;
			
			foreach (VidPidMap map in _vidPidMapTable)
			{
				if (map.VID == moduleVID && map.PID == modulePID)
				{
					// The first matching entry wins.
					xmlString = GetStringFromResourceFile(map.xmlFile);
					break;
				}
			}
						
			return xmlString;
		}

//-----------------------------------------------------	
// GetStringFromResourceFile
//-----------------------------------------------------
        /// <summary>
        /// fetches the string data stream
        /// </summary>
        /// <param name="resourceFileName">associated resource file name</param>
        /// <returns>string of the resource file OR empty string upon failure</returns>
		public string GetStringFromResourceFile(string resourceFileName)
		{
			string resource = string.Empty;
			
			// A missing resource gives a null stream, so the StreamReader constructor throws.
			// Nothing here catches it, and it reaches the catch in StartAndMonitorThread.
			using(Stream stream = this.GetType().Assembly.
			   GetManifestResourceStream("EM120Agent.Resources." + resourceFileName))
			   using(StreamReader reader = new StreamReader(stream))
			   {
					resource = reader.ReadToEnd();
			   }
			return resource;
		}

//-----------------------------------------------------	
// EstablishConnectionToModMan
//-----------------------------------------------------
        /// <summary>
        /// Establishes the module registration with the Module Manager
        /// </summary>
        /// <param name="verifyString">module driver description</param>
        /// <returns>true when the Module Manager accepted the claim</returns>
		public bool EstablishConnectionToModMan(string verifyString)
		{
			log.Debug("EstablishConnectionToModMan() -- entered");
			bool bStatus = false;

			// Handlers are attached before the claim so that events raised during or right after
			// it are not lost.
			agentAdapter = new AgentAdapter(_agentToken);
			
			agentAdapter.ModuleDetached += new EventHandler<EventArgs>(OnModuleDetached);
			agentAdapter.PoweredOn      += new EventHandler<EventArgs>(PoweredOnAction);
			agentAdapter.PoweringOff    += new EventHandler<EventArgs>(PoweringOffAction);
			agentAdapter.StateChanging  += new EventHandler<ModuleBayStateChangingEventArgs>(OnStateChanging);
			agentAdapter.StateChanged   += new EventHandler<ModuleBayStateChangedEventArgs>(OnStateChanged);

			// If ClaimModule throws, this default value is what gets logged.
			ModErrorCode error = ModErrorCode.RejectForUnknownReason;
			
			try
			{
				error = agentAdapter.ClaimModule(verifyString);
				
				if (error == ModErrorCode.Success)
				{
					// success
					bStatus = true;
				}
			}
			catch(Exception e)
			{
				log.Error("EstablishConnectionToModMan() -- Exception occurred while requesting the Module Manager to claim the system resource. Message: " + e.Message);
			}
			
			log.Debug("EstablishConnectionToModMan() -- Return message to claim module request from module manager: " + error.ToString());
			
			return bStatus;
		}
//-----------------------------------------------------	
// ExportProperties
//-----------------------------------------------------
        /// <summary>
        /// Updates the Module Manager Device Properties - including name, description, class variables, etc. and update the module status
        /// </summary>
		public void ExportProperties()
		{
			log.Debug("exportProperties() entered");

			try
			{
				lock (_devMgmtMutex)
				{		
					// Properties are sent only when the port name or the firmware differs from the
					// last values sent.
					if (!string.Equals(_lastComPortSet, _comPortName) || !string.Equals(_lastFirmwareSet, _firmwareVersion))
					{
						Dictionary<string, string> deviceProperties = new Dictionary<string, string>();
											
						#region  Define device properties
						
						// Build the properties dictionary using ALL of these properties, whether or not the module has reported that
						// data is available yet...
						deviceProperties.Add(Product, PROD);
						deviceProperties.Add(Description, DESC);						
						deviceProperties.Add(Class, CLASS);
						deviceProperties.Add(Capability, MANUFACTURER);
						deviceProperties.Add(Resources, "1");
						deviceProperties.Add(ResourceName, MANUFACTURER);
						deviceProperties.Add(ResourceType, "USB");
						// The port name read from the registry is sent both as the resource URI
						// and as the Cirronet COM Port property.
						deviceProperties.Add(ResourceURI, _comPortName);
						
						// The design is assuming that the state is active all the time.
						deviceProperties.Add(ResourceState, STATE);
						
						deviceProperties.Add(CirronetCOMPort, _comPortName);
						deviceProperties.Add(FirmwareVersion, _firmwareVersion);		
						#endregion
				
						agentAdapter.SetProperties(deviceProperties);		
						// The snapshot is taken once SetProperties has succeeded, so values it
						// failed to send are sent again on the next export.
						_lastComPortSet  = _comPortName;
						_lastFirmwareSet = _firmwareVersion;
					}
				}
			} 
			catch (Exception e) 
			{
				log.Error("exportProperties() -- Exception occurred in exportProperties: " + e.Message);
			}
		}

//-----------------------------------------------------	
// DeleteProperties
//-----------------------------------------------------
        /// <summary>
        /// clears the module manager's list of device properties
        /// </summary>
        public void DeleteProperties()
		{	
			log.Debug("deleteProperties() entered ");
			agentAdapter.ClearProperties();
		}
		
//-----------------------------------------------------
// OnModuleDetached
//-----------------------------------------------------
        /// <summary>
        /// signals when the module has been detached by the module manager
        /// </summary>
		private void OnModuleDetached(object sender, EventArgs e)
		{
			log.Debug("OnModuleDetached() -- Module Detached message received");
			
			// Let it be known it's Module Manager breaking the connection, not a crash somewhere...
			autoEvents_Shutdown.Set();
		}

//-----------------------------------------------------
// PoweredOnAction
//-----------------------------------------------------
        /// <summary>
        /// acknowledgement that the module has been powered on
        /// </summary>
		private void PoweredOnAction(object sender, EventArgs e)
		{
			log.Debug("PoweredOnAction() -- Power On");			
		}

//-----------------------------------------------------
// PoweringOffAction
//-----------------------------------------------------
        /// <summary>
        /// acknowledgement that the module is powering off
        /// </summary>
		private void PoweringOffAction(object sender, EventArgs e)
		{
			log.Debug("DetachAction() -- Power Off");
		}

//-----------------------------------------------------
// OnStateChanging
//-----------------------------------------------------
        /// <summary>
        /// signals when state of the module is changing - indicating if the module is available or not
        /// </summary>
		private void OnStateChanging(object sender, ModuleBayStateChangingEventArgs e)
		{
			log.DebugFormat("OnStateChanging() -- Actual State Change from {0} to {1}", Enum.GetName(typeof(DetailedState),e.CurrentState),  Enum.GetName(typeof(DetailedState), e.PendingState));
		}

//-----------------------------------------------------
// OnStateChanged
//-----------------------------------------------------
        /// <summary>
        /// acknowledgement that the module has changed its availablility state from the module manager
        /// </summary>
		private void OnStateChanged(object sender, ModuleBayStateChangedEventArgs e)
		{
			log.DebugFormat("OnStateChanged() -- Actual State Change from {0} to {1}", Enum.GetName(typeof(DetailedState), e.PreviousState),  Enum.GetName(typeof(DetailedState), e.CurrentState));
		}

//-----------------------------------------------------
// ParseCmdLine
//-----------------------------------------------------
        /// <summary>
        /// parses out commandline arguments and uses them internally to configure the application
        /// </summary>
        /// <param name="args">commandline args from program executable</param>
        /// <returns>false when the arguments could not be parsed</returns>
        public bool ParseCmdLine(string[] args)
		{	
			bool success = true;
			// Each option needs a value. "port" and "baud" are converted to int by Mono.Options,
			// which reports a bad value as an OptionException.
			OptionSet p = new OptionSet() 
			{
				// Connection and Binding for the listening port
				{"n|port=", "Cirronet Com Port reported in the module comment.", new Action<int>(SetAgentToken)},
				{"p|productid=", "", SetProductId},
				{"v|vendorid=", "", SetVendorId},
				{"t|type=", "", SetType},
				{"s|sn=", "", SetSN},
				{"c|class=", "", SetClass},
				{"m|comment=", "", SetComment},
				{"b|baud=", "", new Action<int>(SetBaudrate)},
			};	

			try
			{
				// Parse command line parameters...
				p.Parse(args);
			}

			catch (OptionException e) 
			{
				log.Error(String.Format("ParseCmdLine() -- Invalid COMMAND LINE PARAMS: Error message: {0}", e.Message));
				success = false;
			}
			
			log.Info("ParseCmdLine() -- Printout of Command Line Arguments");
			// The port is logged in hex, so port 10 appears as "000A".
			log.Info("comPort: " + _agentToken.ToString("X4"));
			log.Info("productId: 0x" + _modPID.ToString("X4"));
			log.Info("vendorId: 0x" + _modVID.ToString("X4"));
			log.Info("type: " + _modType);
			log.Info("serNum: " + _serNum);
			log.Info("class: " + _modClass);
			log.Info("comment: " + _comment);
			log.Info("baudRate: " + _baudRate.ToString());

			// True even when options are missing. Missing VID/PID values stay 0, and the claim
			// then fails.
			return success;
		}
				
//-----------------------------------------------------
// OnRegChanged
//-----------------------------------------------------
        /// <summary>
        /// This receiver is specific to the Device Manager Propery Change - Com Port
        /// updates the comport with the registry value
        /// </summary>
		private void OnRegChanged(object sender, EventArgs e)
		{		
			updateComPortRegValue();	
		}

//-----------------------------------------------------	
// updateComPortRegValue
//-----------------------------------------------------
		private void updateComPortRegValue()
		{
			String fetchedCOMPort = String.Empty;

			// The registry is read outside the lock. Only the compare-and-store is locked.
			RegistryKey regKeyRead = Registry.LocalMachine.OpenSubKey(_regKeyPath, false);
						
			if (regKeyRead != null)
			{
				// The value must be a string, or the cast throws.
				fetchedCOMPort = (String)regKeyRead.GetValue("ParentBusNumber");
				regKeyRead.Close();
			}
		
			lock (_devMgmtMutex)
			{
				// An empty or missing value keeps the previous port name.
				if (!String.IsNullOrWhiteSpace(fetchedCOMPort))
				{
					if (String.Compare(_comPortName, fetchedCOMPort) != 0)
					{
						_comPortName = fetchedCOMPort;
						// Signals a version read and an export only when the name has actually
						// changed.
						autoEvents_VerifyRadio.Set();							
					}
				}
			}
		}

//-----------------------------------------------------
// methods to get the running library version here
//-----------------------------------------------------
        private SerialPort SetupPort(string pName, int baudrate)
        {
            SerialPort port = null;
            try
            {
				// Opens the port as 8 data bits, no parity, one stop bit, at the baud rate under
				// test.
				port = new SerialPort(pName, baudrate, Parity.None, 8, StopBits.One);
				port.DataReceived += new SerialDataReceivedEventHandler(sp_DataReceived);

				port.Handshake = Handshake.None; 
				port.RtsEnable = true;

				port.Open();
            }
            catch (Exception e)
            {
                log.Error("SetupPort() -- Caught Exception in SetupPort(): " + e.ToString());
            }
            finally
            {
				// Returns null whenever the port did not end up open, so callers only need a null
				// check.
				if ((port != null) && !port.IsOpen)
				{
					port.Close();
					port = null;
				}
            }

            return port;
        }

        public void SendQueryVersionCmd(SerialPort sp)
        {
            // DTR is dropped, then raised, 50 ms each, before the query is sent.
            sp.DtrEnable = false;
            Thread.Sleep(50);
            sp.DtrEnable = true;
            Thread.Sleep(50);
            log.Debug("SendQueryVersionCmd() -- Not DTR Ready");
            sp.Write("VER\r");
            // The reply arrives through sp_DataReceived and is only inspected after this 300 ms
            // wait.
            Thread.Sleep(300);
        }

        public bool ReadCirronetVersionString(int baudRate)
        {
            bool bStatus = false;

            SerialPort s = null;

            try
            {
                // The body runs ten times, with i from 1 to 10, and waits 100 ms after each failed
                // open.
                for (int i = 0; i++ < 10; )
                {
                    // Cleared before each attempt so that bytes from an earlier baud rate are not
                    // parsed.
                    _rcvdVersion = string.Empty;
                    s = SetupPort(_comPortName, baudRate);
                    if (s != null && s.IsOpen)
                    {
                        log.DebugFormat("ReadCirronetVersionString() -- ReadCirronetVersionString() -- successfully opened cirronet port attempt: {0}.", i);
                        break;
                    }
                    else if (s != null)
                    {
                        s.Close();
                    }

                    s = null;

                    Thread.Sleep(100);
                }

                if (s != null)
                {
                    SendQueryVersionCmd(s);
                    if (_rcvdVersion.Contains("EVT", StringComparison.OrdinalIgnoreCase))
                    {
                        bStatus = ExtractVersionString(_rcvdVersion);
                    }
                    else if (_rcvdVersion.Contains("BOOT", StringComparison.OrdinalIgnoreCase))
                    {
                        log.Debug("ReadCirronetVersionString() -- FOUND MODEM IN Boot MODE....Run APP..");
                        // The buffer is not cleared before the second query, so the new reply is
                        // appended after the boot text.
                        s.Write("VER\r");
                        Thread.Sleep(300);
                        if (_rcvdVersion.Contains("EVT", StringComparison.OrdinalIgnoreCase))
                        {
                            bStatus = ExtractVersionString(_rcvdVersion);
                        }
                    }
                }
            	
            } catch (Exception e)
            {
            	log.Error("ReadCirronetVersionString() -- Exception occurred in readCirronetVersionString: " + e.ToString());
            }
            finally
            {
                if (s != null && s.IsOpen)
                {
                    s.Close();
                }

                // Cleared even on failure so that the next baud rate starts with an empty buffer.
                _rcvdVersion = string.Empty;
            }

            return bStatus;
        }

		public void ReadCirronetVersion()
		{
			bool versionFound = false; 

        	// The rates are tried in this order, and the first one that yields a version wins.
        	int[] baudRates =
            {
				9600,
				115200,
				230400,
				1200,
				2400,
				14400,
				19200,
				28800,
				38400,
				57600
			};

			try
			{
				foreach(int testBaudRate in baudRates)
				{
					log.Debug("ReadCirronetVersion() -- Testing running baud rate: " + testBaudRate);
					
					versionFound = ReadCirronetVersionString(testBaudRate);
									
					if(versionFound)
					{
						// we got a response
						break;
					}
				}
			}
			catch(Exception e)
			{
				log.Error("ReadCirronetVersion() -- Exception occurred in ReadCirronetVersion(): " + e.ToString());
			}
				
			// Properties are re-exported only after a successful read. On failure,
			// _firmwareVersion stays as it was.
			if(versionFound)
			{
				// Trigger the ExportProperties Thread to update the module data
				try
				{
					autoEvents_ExportProps.Set();
				}
				catch (ObjectDisposedException)
				{
					// The module was detached meanwhile: there is no loop left to export.
				}
			}
		}

        public bool ExtractVersionString(string s)
		{				
			bool bStatus = false;
			string searchText = "EVT";

			log.Debug("ExtractVersionString() -- buffer: " + s);
	        if (s.Contains(searchText))
            {
				// For example, with s = "EVT1234V2.1\r\n", the version text starts at index 0 + 3
				// + 4 = 7.
				int firstIndexOfKeyword = s.IndexOf(searchText) + searchText.Length + _minorVersionTrimDigits; //skipping 4 more character for Minor Version  e.g. 34\r  to ignore "CD 201.4.34\r"

                // The -1 drops the final character. In the example above, the rest is "V2.1\r", so
                // the \r that ends the version must not be the last character. A reply too short
                // for this offset makes Substring throw, and the caller's catch logs it.
                int restBufferLength = s.Length - firstIndexOfKeyword - 1;

                string restOfBufferString = s.Substring(firstIndexOfKeyword, restBufferLength);

                // Search to the return after the first 
                const string endofline = "\r";
              	// The match on "EVT" here is case-sensitive, unlike the caller's check, so a
              	// lowercase "evt" passes there but fails here.
              	if(restOfBufferString.Contains(endofline))
              	{
					int secondIndexOfKeyword = restOfBufferString.IndexOf(endofline);
					string extractedCirronetVersionString = restOfBufferString.Substring(0, secondIndexOfKeyword);
					if (extractedCirronetVersionString.Length>0)
					{
						log.Info("CirronetVersion: " + extractedCirronetVersionString);
						lock (_devMgmtMutex)
							_firmwareVersion = extractedCirronetVersionString;
						bStatus = true;
					}
              	}
            } 
            else 
            {
                log.Debug("ExtractVersionString() -- Failed to find keyword at all");
            }
			
			return bStatus;
		}

        void sp_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            System.IO.Ports.SerialData dataType = e.EventType;
            switch (dataType)
            {
                case System.IO.Ports.SerialData.Chars:
                    {
						System.IO.Ports.SerialPort sp = (System.IO.Ports.SerialPort)sender;
						// Reads only the bytes available now. Later bytes arrive in further
						// events.
						int size = sp.BytesToRead;
						byte[] buffer = new byte[size];
						sp.Read(buffer, 0, size);

						// Appends each chunk, because one reply can arrive across several events.
						_rcvdVersion += System.Text.Encoding.ASCII.GetString(buffer);
					}
                    break;
            }
        }
//-----------------------------------------------------		
// Utility Functions
//-----------------------------------------------------
//-----------------------------------------------------		
// ReadCirronetVersionAsyncStub
//-----------------------------------------------------
		private void ReadCirronetVersionAsyncStub(Object stateInfo)
		{
			// Call the read function...
			ReadCirronetVersion();
		}

//-----------------------------------------------------		
// ExportPropertiesAsyncStub
//-----------------------------------------------------
		private void ExportPropertiesAsyncStub(Object stateInfo)
		{
			// Call the export function...
			ExportProperties();
		}

//-----------------------------------------------------		
// 'option parameter' set functions
//-----------------------------------------------------
		private void SetAgentToken(int v)
		{			
			_agentToken = v;
		}
		
		private void SetVendorId(string v)
		{
			// Parsed as hex, so both "09AD" and "0x09AD" give 0x09AD. Non-hex text throws.
			_modVID = Convert.ToInt32(v, 16);
		}
		
		private void SetProductId(string v)
		{
			_modPID = Convert.ToInt32(v, 16);
		}
		
		private void SetSN(string v)
		{
			_serNum = v;
		}
		
		private void SetType(string v)
		{
			_modType = v;
		}
		
		private void SetClass(string v)
		{
			_modClass = v;
		}
		
		private void SetComment(string v)
		{
			_comment = v;
		}

		private void SetBaudrate(int v)
		{
			_baudRate = v;
		}
	}
}
