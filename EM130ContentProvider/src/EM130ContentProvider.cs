/*
 * Exposes one module bay's device to the host through IEmpowerContentProvider, covering identity
 * properties, a product image, optional desktop shortcuts, custom data and firmware installation.
 * After OnCreate subscribes to the ModuleManager singleton, each properties change is handled on a
 * thread-pool thread. That thread reads the bay's properties into fields and raises
 * BasicDataChanged and CustomDataChanged. When a firmware version is present, it also looks on
 * disk for a newer update binary and raises NewModuleFirmwareAvailable. That search records the
 * binary path in _updatefile, which StartModuleFirmwareInstall requires, so installing works only
 * after a properties read has located a file. During installation one timer drives an estimated
 * percentage, and a second timer bounds how long the code waits for the module to answer again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using Brimeto.Empower.Common;
using Brimeto.Empower.Hub.SDK;
using Brimeto.Empower.Manager;

namespace EM130ContentProvider
{
    /// <summary>
    /// Fields are written from thread-pool and timer threads, and the public properties simply
    /// return whatever the latest properties read stored.
    /// </summary>
    public class EM130ContentProvider : IEmpowerContentProvider
    {

        #region Events

        public event Action UnrecoverableErrorOccurred;
        public event Action ModuleFirmwareUpdateCheckFailed;
        public event Action<NotificationCategory, string> NotifyUser;
        public event Action<string> ModuleFirmwareUpdateCheckCompleted;
        public event Action ModuleFirmwareDownloadFailed;
        public event Action ModuleFirmwareDownloadStarted;
        public event Action<int> ModuleFirmwareDownloadProgress;
        public event Action ModuleFirmwareDownloadCancelled;
        public event Action<string> ModuleFirmwareDownloadCompleted;
        public event Action ModuleFirmwareDownloadVersionUnavailable;
        public event Action<string> NewModuleFirmwareAvailable;
        public event Action ModuleFirmwareInstallStarted;
        /// <summary>
        /// Carries a percentage from 0 to 100, and every call in this class passes null as the
        /// string argument.
        /// </summary>
        public event Action<int, string> ModuleFirmwareInstallProgress;
        public event Action ModuleFirmwareInstallCancelled;
        public event Action ModuleFirmwareInstallFailed;
        public event Action ModuleFirmwareInstallCompleted;
        public event Action ModuleFirmwareUpdateCheckStarted;
        public event Action BasicDataChanged;
        public event Action<IReadOnlyCollection<CustomData>> CustomDataChanged;

        #endregion


        #region Private Members

        private ModuleManager _moduleManager;
        /// <summary>
        /// Holds uint.MaxValue until OnCreate stores the bay index used for every ModuleManager
        /// query.
        /// </summary>
        private uint _moduleBayIndex = uint.MaxValue;
        private readonly bool _useUSBDetails;
        private readonly string _contentProviderVersion = "0.4";
        /// <summary>
        /// _manufacturer is never reassigned. _productName starts with a fixed value, but
        /// ExtractProperties replaces it, with the unknown string when the key is missing.
        /// </summary>
        private string _manufacturer = "Brimeto Inc.";
        private string _productName = "EM130";
        private string _moduleSerialNumber = _defaultUnknownString;
        private const int _moduleVendorID = 0x99e;
        private const int _moduleProductID = 0x708;
        private string _description = _defaultUnknownString;
        private string _moduleMacAddress = _defaultUnknownString;
        /// <summary>
        /// A new Bitmap copy of the logo resource for each instance, returned as ProductImage.
        /// </summary>
        private Image _productImage = new Bitmap(Properties.Resources.Logo);
        private readonly IList<DefaultShortcut> _defaultShortcuts = new List<DefaultShortcut>();
        /// <summary>
        /// Overwritten by every StatusChanged event from the ModuleManager.
        /// </summary>
        private ModuleStatus.DetailedState _detailedState = ModuleStatus.DetailedState.none;

        // module update threads
        private System.Timers.Timer _updateProgressTimer;
        /// <summary>
        /// Progress timer period in seconds is 130.5 / 100 = 1.305 s, so each tick stands for about
        /// one percent of the average update time.
        /// </summary>
        private readonly double _updateProgressSingleIncrement = _updateAverageTimeSec / 100;

        // get extended info about HaLow device timer
        private System.Timers.Timer _getInfoTimer;
        /// <summary>
        /// A 25 s limit for waiting on the module after flashing. Its Elapsed handler clears
        /// _getInfoTimerRunning, and that ends the polling loop in StartModuleFirmwareInstall.
        /// </summary>
        private const double _getInfoTimerIntervalMs = 25000;
        private bool _getInfoTimerRunning = false;

        // update module
        private const double _updateAverageTimeSec = 130.5;     // it takes 130.5s to update module with average EM130 unit
        /// <summary>
        /// Assigned by CheckUpdateFileByVersion to the first file in the newest firmware directory,
        /// read by StartModuleFirmwareInstall, and cleared only after a verified install.
        /// </summary>
        private string _updatefile;   // local binary update file
        /// <summary>
        /// _updateTime accumulates estimated seconds, and _updateProgress holds the percentage
        /// derived from it. ChangeUpdateState(false) resets both to zero.
        /// </summary>
        private double _updateTime;
        private int _updateProgress;

        // HaLow manager
        private EM130Common.HaLowModuleManager _haLowModuleManager = null;
        /// <summary>
        /// The version string as the module reports it, compared with update binaries as
        /// System.Version values.
        /// </summary>
        private string _firmwareVersion = _defaultUnknownString;


        #endregion

        #region  Public Properties


        public string ContentProviderVersion => _contentProviderVersion;


        public string Manufacturer => _manufacturer;


        public string ProductName => _productName;

        public string ModuleFirmwareVersion => _firmwareVersion;


        public string ModuleSerialNumber => _moduleSerialNumber;


        public ModuleFirmwareUpdateFlagsType ModuleFirmwareUpdateFlags { get => _moduleFirmwareUpdateFlags; }
        /// <summary>
        /// Set once in the constructor to ModuleFirmwareUpdateSupported.
        /// </summary>
        private readonly ModuleFirmwareUpdateFlagsType _moduleFirmwareUpdateFlags;


        public Image ProductImage => _productImage;


        public uint ModuleVendorID => _moduleVendorID;


        public uint ModuleProductID => _moduleProductID;


        /// <summary>
        /// Wraps the list in a new read-only view on every read. Only the constructor fills the
        /// list.
        /// </summary>
        public IReadOnlyCollection<DefaultShortcut> DefaultShortcuts =>
            new ReadOnlyCollection<DefaultShortcut>(_defaultShortcuts);


        #endregion

        /// <summary>
        /// Any exception is logged with its full text and rethrown, so a failure here stops the
        /// provider from being constructed at all.
        /// </summary>
        public EM130ContentProvider()
        {
            try
            {
                AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();

                Log.Instance.Info($"{Environment.NewLine}#################################{Environment.NewLine}" +
                                  $"Starting {assemblyName.Name} v.{assemblyName.Version}" +
                                  $"{Environment.NewLine}#################################");

                // The per-assembly temp folder is wiped at each start. DeleteDir only logs a
                // failed deletion, so construction continues.
                string tempDir = Path.Combine(EM130Common.Constants.TempDirectory, assemblyName.Name);
                DeleteDir(tempDir);

                // Each instance gets its own GUID-named subfolder under that freshly emptied
                // folder.
                _haLowModuleManager = new EM130Common.HaLowModuleManager(Path.Combine(tempDir, Guid.NewGuid().ToString()));

                // Get EM130 icon
                var icon = Properties.Resources.Brimeto;

                // The shortcut is added only when the utility is found, either through its
                // registry App Paths entry or in the fallback folder under Program Files.
                // Otherwise DefaultShortcuts stays empty.
                if (FindAppPath(EM130Common.Constants.VortexHaLowTestExe,
                                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Brimeto", EM130Common.Constants.VortexHaLowTest),
                                out var halowUtilityFullPath))
                {
                    _defaultShortcuts.Add(new DefaultShortcut(EM130Common.Constants.HaLowTestShortcutName, halowUtilityFullPath, "", icon));
                }

                _moduleFirmwareUpdateFlags = ModuleFirmwareUpdateFlagsType.ModuleFirmwareUpdateSupported;

                // Both timers are created but not started. ChangeUpdateState and StartGetInfoTimer
                // start them during installation, and 1.305 × 1000 gives a 1305 ms interval.
                _updateProgressTimer = new System.Timers.Timer(_updateProgressSingleIncrement * 1000);
                _updateProgressTimer.Elapsed += OnUpdateTimerElapsed;

                _getInfoTimer = new System.Timers.Timer(_getInfoTimerIntervalMs);
                _getInfoTimer.Elapsed += OnGetInfoTimerElapsed;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex.Message + Environment.NewLine + ex.ToString());
                throw;
            }
        }


        #region IEmpowerContentProvider

        /// <summary>
        /// Must run before any member that uses _moduleManager, because the field stays null until
        /// here.
        /// </summary>
        public void OnCreate(uint moduleBayIndex)
        {
            _moduleBayIndex = moduleBayIndex;

            _moduleManager = ModuleManager.Instance;

            _moduleManager.PropertiesChanged += OnModuleManagerPropertiesChanged;
            _moduleManager.StatusChanged += OnModuleManagerStatusChanged;

            // The first properties read goes to the thread pool, so OnCreate returns without
            // waiting on module communication.
            ThreadPool.QueueUserWorkItem((o) =>
            {
                OnCreated();
            });
        }

        /// <summary>
        /// Keeps only the latest detailed state. Nothing else reacts to status changes.
        /// </summary>
        private void OnModuleManagerStatusChanged(object sender, StatusChangedEventArgs eventArgs)
        {
            _detailedState = eventArgs.Status.DetailedState;
        }

        /// <summary>
        /// Events whose KeyValuePairChanges is null are ignored. The read is queued so the
        /// ModuleManager's event thread is not held up. The handler does not look at which bay
        /// changed; it always rereads _moduleBayIndex.
        /// </summary>
        private void OnModuleManagerPropertiesChanged(object sender, PropertiesChangeEventArgs eventArgs)
        {
            if (eventArgs.KeyValuePairChanges != null)
            {
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    PropertiesChanged();
                });
            }
        }

        /// <summary>
        /// Detaches from the singleton and drops the reference. A PropertiesChanged work item that
        /// runs after this meets a null _moduleManager, and its exception is caught and logged
        /// there.
        /// </summary>
        public void OnDestroy()
        {
            _moduleManager.PropertiesChanged -= OnModuleManagerPropertiesChanged;
            _moduleManager.StatusChanged -= OnModuleManagerStatusChanged;
            _moduleManager = null;
        }

        /// <summary>
        /// Runs on a thread-pool thread. It reads status and properties for the stored bay, copies
        /// them into fields, then raises BasicDataChanged before CustomDataChanged so listeners see
        /// the refreshed values. Exceptions are logged and swallowed, since one escaping a pool
        /// thread would end the process.
        /// </summary>
        private void PropertiesChanged()
        {
            try
            {
                IModuleStatus status = _moduleManager.GetModuleStatus(_moduleBayIndex);
                Dictionary<string, string> modProperties = _moduleManager.GetProperties(_moduleBayIndex);

                ExtractProperties(status, modProperties);

                PublishBasicData();
                PublishCustomData();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex.Message, ex);
            }
        }


        /// <summary>
        /// No check runs here; the method only reports ModuleFirmwareDownloadCancelled. Newer
        /// binaries are found on disk by CheckUpdateFileByVersion whenever properties arrive.
        /// </summary>
        public void StartModuleFirmwareUpdateCheck()
        {
            ModuleFirmwareDownloadCancelled?.Invoke();
        }
        
        /// <summary>
        /// Answers with ModuleFirmwareDownloadCancelled as well. Installation takes its binary from
        /// disk through _updatefile.
        /// </summary>
        public void StartModuleFirmwareDownload(string version)
        {
            ModuleFirmwareDownloadCancelled?.Invoke();
        }

        public void CancelModuleFirmwareDownload()
        {
            ModuleFirmwareDownloadCancelled?.Invoke();
        }

        /// <summary>
        /// async void gives the host no task to await, so the outer catch turns every exception
        /// into ModuleFirmwareInstallFailed. The file in _updatefile decides what gets installed,
        /// not the version argument. Order: check the file, start estimated progress, flash, toggle
        /// NotifyUserEnable, poll up to 25 s for the module's version, stop progress, report 99,
        /// then compare with the binary's version.
        /// </summary>
        public async void StartModuleFirmwareInstall(string version)
        {
            try
            {
                Log.Instance.Info("Starting module firmware install...");

                // Only CheckUpdateFileByVersion sets _updatefile, so this branch is taken when no
                // properties read has located a binary yet.
                if (String.IsNullOrEmpty(_updatefile) || !File.Exists(_updatefile))
                {
                    ModuleFirmwareInstallFailed?.Invoke();
                    Log.Instance.Error("Module firmware install failed due to incorrect update file: " + _updatefile);
                    return;
                }

                ModuleFirmwareInstallStarted?.Invoke();

                // Reports 0 % and starts the 1.305 s progress timer.
                ChangeUpdateState(true);
                    
                // HaLowModuleManager.UpdateIMAsync will install update and restart module
                // Subsequent communication with module will fail until module finishews booting
                if (await _haLowModuleManager.UpdateIMAsync(_updatefile))
                {
                    Log.Instance.Info("UpdateIMAsync returned True");

                    // probably not needed, but updating SW is seriously disrupting other application and to be safe
                    // we'll try to kick the module into disconnect and connect and hopefully refresh everytghing ...
                    _moduleManager.NotifyUserEnable(_moduleBayIndex, isSet: false);
                    // The 500 ms pause separates the disable call from the enable call.
                    Thread.Sleep(500);
                    _moduleManager.NotifyUserEnable(_moduleBayIndex, isSet: true);

                    // we can't do much while firmware update is in progress, just spin in loop until
                    // communication with device is possible again

                    StartGetInfoTimer();

                    string recoveredVersion = null;
                    // Within 25 s only a reply that carries FirmwareVersion ends the loop. After
                    // that the loop ends whether or not the module answers, and recoveredVersion
                    // may then be null, which makes the version check below fail.
                    while (true)
                    {
                        if (_haLowModuleManager.GetHaLowModuleInfo(out var modProps) && 
                            modProps.TryGetValue(EM130Common.Constants.PropFirmwareVersionName, out recoveredVersion) || !_getInfoTimerRunning)
                        {
                            break;
                        }
                        // Polling every 500 ms gives roughly 50 attempts within the 25 s window.
                        Thread.Sleep(500);
                    }

                    // Stops the window timer whether the loop ended by a reply or by timeout.
                    StopGetInfoTimer();

                    Log.Instance.Info("Detected device after update");
                    
                    // install accepted, but it is still not completed
                    ChangeUpdateState(false);
                    // Estimated progress has stopped by now, and 99 is sent explicitly because
                    // verification still follows.
                    ModuleFirmwareInstallProgress?.Invoke(99, null);

                    // verify version by comparison
                    var expectedNewVersion =  _haLowModuleManager.GetBinaryFirmwareVersion(_updatefile, out var ex);
                    // A failure to read the binary's version is only logged. The comparison below
                    // decides the outcome.
                    if (ex != null)
                    {
                        Log.Instance.Error(ex.Message, ex);
                    }

                    if (Version.TryParse(recoveredVersion, out var actualVersion) &&
                        Version.TryParse(expectedNewVersion, out var expectedVersion) && actualVersion.CompareTo(expectedVersion) == 0)
                    {
                        // all done
                        ModuleFirmwareInstallProgress?.Invoke(100, null);
                        // Holds the 100 % report for one second before completion is raised.
                        Thread.Sleep(1000);
                        Log.Instance.Info("Update complete");
                        ModuleFirmwareInstallCompleted?.Invoke();
                        // Cleared only on verified success. After a failed verification, the same
                        // binary stays available for another attempt.
                        _updatefile = null;
                        return;
                    }
                    else
                    {
                        Log.Instance.Error($"Couln't verify version after apdate. Expected [{expectedNewVersion}], actual [{recoveredVersion}]");
                        // ChangeUpdateState(false) has already run on this path, so progress is
                        // stopped before failure is reported.
                        ModuleFirmwareInstallFailed?.Invoke();
                        return;
                    }

                }
                // Reached only when UpdateIMAsync returns false. Progress is stopped and reset
                // before failure is reported.
                Log.Instance.Error("UpdateIMAsync returned False"); // log it
                ChangeUpdateState(false);
                ModuleFirmwareInstallFailed?.Invoke();
            }
            catch (Exception ex)
            {
                // Any exception, including one from UpdateIMAsync, stops and resets progress and
                // reports failure.
                ChangeUpdateState(false);
                ModuleFirmwareInstallFailed?.Invoke();
                Log.Instance.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Raises only the cancelled event. An install already running in
        /// StartModuleFirmwareInstall keeps going.
        /// </summary>
        public void CancelModuleFirmwareInstall()
        {
            ModuleFirmwareInstallCancelled?.Invoke();
        }

        public void Dispose()
        {
        }

        #endregion


        /// <summary>
        /// Runs once on the pool thread queued by OnCreate. It fills all identity fields through
        /// the same path that later change events use.
        /// </summary>
        private void OnCreated()
        {
            try
            {
                // Core2/HaLow returns only one set of properties regardless of what we send in. So we need to populate static resources with single call to PropertiesChanged()
                PropertiesChanged();
            }
            catch (ThreadInterruptedException ex)
            {
                Log.Instance.Error(ex.Message, ex);
            }

        }


        #region Private methods

        /// <summary>
        /// Each TryGetValue writes straight into its field. On a miss the out argument becomes
        /// null, so every miss is replaced by the unknown string. A null dictionary resets all five
        /// fields instead. Every read that finds a firmware version repeats the disk check, so
        /// NewModuleFirmwareAvailable can fire again for the same binary.
        /// </summary>
        private void ExtractProperties(IModuleStatus s, Dictionary<string, string> modProperties)
        {
            if (modProperties != null)
            {
                if (!modProperties.TryGetValue(EM130Common.Constants.PropProductName, out _productName))
                {
                    _productName = _defaultUnknownString;
                }

                if (!modProperties.TryGetValue(EM130Common.Constants.PropDescriptionName, out _description))
                {
                    _description = _defaultUnknownString;
                }

                if (!modProperties.TryGetValue(EM130Common.Constants.PropFirmwareVersionName, out _firmwareVersion))
                {
                    _firmwareVersion = _defaultUnknownString;
                }
                else
                {
                    // Since Empower keeps only 3 digits in firmware version
                    // we need to retrieve next 4th digit.
                    // FullFirmwareVersion (ModuleFirmwareVersion) = 3digits + 1digit
                    if (CheckUpdateFileByVersion(_firmwareVersion, out var updateVersion))
                    {
                        // Raised on the calling pool thread, before BasicDataChanged for the same
                        // read.
                        NewModuleFirmwareAvailable?.Invoke(updateVersion);
                    }
                }

                if (!modProperties.TryGetValue(EM130Common.Constants.PropSerialNumberName, out _moduleSerialNumber))
                {
                    _moduleSerialNumber = _defaultUnknownString;
                }

                if (!modProperties.TryGetValue(EM130Common.Constants.PropMacAddressName, out _moduleMacAddress))
                {
                    _moduleMacAddress = _defaultUnknownString;
                }
            }
            else
            {
                Log.Instance.Warning($"{modProperties} is null"); 
                // Without a dictionary, every identity field is reset to the unknown string.
                SetAppPropsToUnknown();
            }

            Log.Instance.Info($"{Environment.NewLine}FirmwareVersion - [{_firmwareVersion}]{Environment.NewLine}SerialNumber - [{_moduleSerialNumber}]" +
                              $"{Environment.NewLine}MacAddress - [{_moduleMacAddress}]{Environment.NewLine}ProductName - [{_productName}]" +
                              $"{Environment.NewLine}Description - [{_description}]");
        }

        /// <summary>
        /// Builds a new two-entry list on each call, holding description and MAC address under
        /// resource-string labels and taken from the latest read.
        /// </summary>
        private void PublishCustomData()
        {
            List<CustomData> customData = new List<CustomData>
            {
                new CustomData(CustomData.CustomDataType.Default, EM130AppRes.Strings.Description, _description),
                new CustomData(CustomData.CustomDataType.Default, EM130AppRes.Strings.MacAddress, _moduleMacAddress)
            };

            CustomDataChanged?.Invoke(customData);
        }

        /// <summary>
        /// Carries no data. Listeners read the public properties, which ExtractProperties has
        /// already updated.
        /// </summary>
        private void PublishBasicData()
        {
            BasicDataChanged?.Invoke();
        }

        /// <summary>
        /// Looks up ExeName under the HKLM App Paths key and uses that key's default value with
        /// surrounding quotes trimmed. When the key is missing, OpenSubKey returns null and the
        /// next call throws; that and any other failure land in the catch and lead to the fallback
        /// BackupPath\ExeName. A path counts only if the file exists, and FoundPath stays empty on
        /// failure.
        /// </summary>
        private bool FindAppPath(string ExeName, string BackupPath, out string FoundPath)
        {
            var Success = false;
            var RetVal = string.Empty;
            Microsoft.Win32.RegistryKey RegKey = null;

            const string RegKeyRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";

            FoundPath = string.Empty;
            try
            {
                RegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegKeyRoot + ExeName);

                // GetValueKind(string.Empty) and GetValue(null) both address the key's default
                // value.
                if (RegKey.GetValueKind(string.Empty) == Microsoft.Win32.RegistryValueKind.String)
                {
                    RetVal = RegKey.GetValue(null).ToString();
                    RetVal = RetVal.Trim('"');  // if there are no quotes, trim has no effect per MSDN
                }

                Success = (RetVal.Length > 0) && File.Exists(RetVal);
            }
            catch
            {
                Success = false;
            }
            finally
            {
                RegKey?.Close();
            }

            if (!Success)
            {
                // Fallback to backup path
                RetVal = Path.Combine(BackupPath, ExeName);
                Success = (RetVal.Length > 0) && File.Exists(RetVal);
            }

            if (Success)
            {
                // Set final file to return
                FoundPath = RetVal;
            }

            return Success;
        }

        private bool CheckUpdateFileByVersion(string currentVersion, out string newFwVersion)
        {
            newFwVersion = null;

            Log.Instance.Info($"Enter {nameof(CheckUpdateFileByVersion)} with v{currentVersion}");

            // Does our module support version we got from properties
            if (!Version.TryParse(currentVersion, out var vCurrent) || currentVersion.StartsWith("00.")) 
            {
                Log.Instance.Error($"Invalid version: {currentVersion}");
                return false;
            }

            try
            {
                string updatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                                 "Brimeto",
                                                 EM130Common.Constants.EMPOWER,
                                                 EM130Common.Constants.Modules,
                                                 EM130Common.Constants.EM13X,
                                                 EM130Common.Constants.Firmware);

                // Searches a fixed folder under Program Files. A missing folder, or one with no
                // subfolders, ends in the warning below.
                if (Directory.Exists(updatePath) && Directory.GetDirectories(updatePath).Length != 0)
                {
                    Log.Instance.Info($"Looking for update files in {updatePath}");

                    var directories = Directory.GetDirectories(updatePath);
                    // Array.Sort orders the names as strings, and the last name in that order is
                    // taken as the newest.
                    Array.Sort(directories);

                    // We have a dedicated directory for each version.
                    // This directory contains only one file (a real update).
                    // Directories are named by the timestamp of their binaries.
                    var lastUpdateDir = directories.LastOrDefault();

                    if (!Directory.Exists(lastUpdateDir))
                    {
                        Log.Instance.Error($"Can't find directory: {lastUpdateDir}");
                        return false;
                    }

                    // Only the first file returned is used. An empty directory yields null, which
                    // File.Exists rejects.
                    _updatefile = Directory.GetFiles(lastUpdateDir).FirstOrDefault();

                    if (!File.Exists(_updatefile))
                    {
                        Log.Instance.Error($"Can't find expected file [{_updatefile}] in directory {lastUpdateDir}");
                        return false;
                    }

                    Log.Instance.Info($"Update file is: {_updatefile}");

                    // A read error is only logged. A result that does not parse then returns false
                    // below.
                    string newVersion = _haLowModuleManager.GetBinaryFirmwareVersion(_updatefile, out var ex);
                    if (ex != null)
                    {
                        Log.Instance.Error(ex.Message, ex);
                    }

                    // Get update version and compare it with existing one.
                    if (!Version.TryParse(newVersion, out var vNewAvailable))
                    {
                        Log.Instance.Error($"Couldn't parse version [{newVersion}]");
                        return false;
                    }

                    if (vCurrent.CompareTo(vNewAvailable) < 0)
                    {
                        Log.Instance.Info($"New module firmware available: [{vCurrent}] -> [{vNewAvailable}]");
                        newFwVersion = newVersion;
                        return true;
                    }

                    Log.Instance.Info($"No new firmware available. Current version is [{vCurrent}], update file ({_updatefile}) found on the disc has version [{vNewAvailable}]");

                    return false;
                }

                Log.Instance.Warning("Couldn't locate directories or files in: " + updatePath);
                return false;
            }
            catch (Exception ex) 
            {
                Log.Instance.Error(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// true reports 0 % and starts the progress timer unless it is already running. false stops
        /// it and zeroes elapsed time and percentage, so the next install starts from 0.
        /// </summary>
        private void ChangeUpdateState(bool state)
        {
            if (state) 
            {
                ModuleFirmwareInstallProgress?.Invoke(0, null);
                // start update progress timer
                if (_updateProgressTimer == null)
                {
                    _updateProgressTimer = new System.Timers.Timer(_updateProgressSingleIncrement * 1000);
                    _updateProgressTimer.Start();
                }
                else
                {
                    if (!_updateProgressTimer.Enabled)
                    {
                        _updateProgressTimer.Start();
                    }
                }
            }
            else
            {
                _updateProgressTimer.Stop();
                _updateTime = 0;
                _updateProgress = 0;
            }
        }

        /// <summary>
        /// Runs on a timer thread. Each tick adds 1.305 s of estimated time and recomputes the
        /// percentage; after 10 ticks, about 13.05 s gives roughly 10 %. Once the value reaches 99
        /// it stops advancing, so the estimate never shows completion by itself.
        /// </summary>
        private void OnUpdateTimerElapsed(object sender, ElapsedEventArgs e) 
        {
            if (_updateProgress < 99)
            {
                _updateTime += _updateProgressSingleIncrement;
                _updateProgress = (int)(100 * _updateTime / _updateAverageTimeSec);
                ModuleFirmwareInstallProgress?.Invoke(_updateProgress, null);
            }
            // wait for update to be finished externally
        }

        /// <summary>
        /// Fires 25 s after StartGetInfoTimer. Stopping here makes it one-shot, and clearing the
        /// flag lets the polling loop exit.
        /// </summary>
        private void OnGetInfoTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (_getInfoTimer != null && _getInfoTimer.Enabled)
            {
                _getInfoTimer.Stop();
            }
            _getInfoTimerRunning = false;
        }

        /// <summary>
        /// Restarts a running timer, so the 25 s window always counts from this call.
        /// </summary>
        private void StartGetInfoTimer()
        {
            if (_getInfoTimer == null)
            {
                _getInfoTimer = new System.Timers.Timer(_getInfoTimerIntervalMs);
            }

            if (_getInfoTimer.Enabled)
            {
                _getInfoTimer.Stop();
            }

            _getInfoTimer.Start();
            _getInfoTimerRunning = true;
        }

        /// <summary>
        /// Stops the window early when the module has answered, and leaves the flag false either
        /// way.
        /// </summary>
        private void StopGetInfoTimer()
        {
            if (_getInfoTimer != null && _getInfoTimer.Enabled)
            {
                _getInfoTimer.Stop();
            }

            _getInfoTimerRunning = false;
        }

        /// <summary>
        /// Deletes recursively. A missing directory is skipped, and failures are only logged.
        /// </summary>
        private void DeleteDir(string directory)
        {
            try
            {
                Log.Instance.Info("Deleting " + directory);
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
            catch (Exception e)
            {
                Log.Instance.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Resets all five identity fields that are read from module properties.
        /// </summary>
        private void SetAppPropsToUnknown()
        {
            _productName = _defaultUnknownString;
            _description = _defaultUnknownString;
            _firmwareVersion = _defaultUnknownString;
            _moduleSerialNumber = _defaultUnknownString;
            _moduleMacAddress = _defaultUnknownString;
        }

        #endregion
        /// <summary>
        /// Because it is static, it is initialized before any instance field initializer above that
        /// uses it.
        /// </summary>
        private static readonly string _defaultUnknownString = EM130AppRes.Strings.DefaultUnknownValue;
    }

}
