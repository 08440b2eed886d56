/*
 * Runs the EM130 content provider inside a hub for bay 4 and checks the lines it prints, its
 * provider properties and the files it changes. Each test builds a Setup. It holds a bay folder
 * with ids and token 5, a simulated HaLow module, and a properties file written directly to the
 * bay. Firmware images go in timestamp-named folders under a relative
 * Brimeto/EMPOWER/Modules/EM13X/Firmware path. The FabrikamFolder class fixture is created once
 * for the class and disposed after its last test.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>The provider keeps its log and temp files under CommonApplicationData.</summary>
    public sealed class FabrikamFolder : IDisposable
    {
        /// <summary>
        /// The folder under CommonApplicationData is managed here, so disposing the fixture
        /// disposes it after every test in the class has run.
        /// </summary>
        private readonly MachineFolder _folder = new MachineFolder(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fabrikam"));

        public void Dispose() => _folder.Dispose();
    }

    public class EM130ContentProviderTests : IClassFixture<FabrikamFolder>
    {
        /// <summary>
        /// Full type name that each HubRun loads from the EM130ContentProvider assembly.
        /// </summary>
        private const string Type = "EM130ContentProvider.EM130ContentProvider";

        /// <summary>A bay with the agent's properties, the HaLow module, and firmware images in folders named by timestamp
        /// under the current folder (ProgramFiles is "" under Mono).</summary>
        private sealed class Setup : IDisposable
        {
            public readonly BayFolder Bays;
            public readonly HaLowDevice Device;

            /// <summary>
            /// moduleVersion is what the simulated module reports when asked. The properties text
            /// is what the provider reads as the bay's published properties.
            /// </summary>
            public Setup(string properties, string moduleVersion = "1.2.3.4")
            {
                Bays = new BayFolder(4, "099E", "0708", "0012345", "EM130", token: 5);
                Device = new HaLowDevice(moduleVersion, "{}");
                // Written after Bays exists, because the bay folder supplies the file's path.
                File.WriteAllText(Bays.File("properties"), properties);
            }

            public string Image(string folder, string version)
            {
                // The path is relative, so it resolves against the current folder, where the
                // provider also looks.
                string dir = Path.Combine("Brimeto", "EMPOWER", "Modules", "EM13X", "Firmware", folder);
                Directory.CreateDirectory(dir);
                // The image header carries FWVersion, which the provider compares against the
                // installed version.
                return Device.Image(Path.Combine(dir, "em130.bin"), "{\"FWVersion\":\"" + version + "\"}");
            }

            /// <summary>
            /// The raw device file. Install tests look for "FirmwareVersion=..." in it after
            /// flashing.
            /// </summary>
            public string ModuleVersion => File.ReadAllText(Device.DeviceFile);

            public void Dispose()
            {
                // Disposed in reverse order of creation.
                Device.Dispose();
                Bays.Dispose();
            }
        }

        /// <summary>
        /// A complete properties file. firmwareVersion is the installed version that any image is
        /// compared against.
        /// </summary>
        private static string Properties(string firmwareVersion) =>
            $"Product=EM130\nDescription=EM130 HaLow\nFirmwareVersion={firmwareVersion}\nSerialNumber=0012345\nMACAddress=02:00:00:00:00:01\n";

        [Fact]
        public void J16_PublishesTheBayPropertiesAndUnknownForMissingOnes()
        {
            // These properties have no FirmwareVersion and no MACAddress. Both missing values must
            // be published as "Unknown".
            using (new Setup("Product=EM130\nDescription=EM130 HaLow\nSerialNumber=0012345\n"))
            using (var hub = new HubRun("EM130ContentProvider", Type, 4))
            {
                Assert.Equal("CustomDataChanged Description=EM130 HaLow; MAC Address=Unknown", hub.Printed.WaitFor("CustomDataChanged"));
                Assert.Equal("EM130", hub.Hub.Provider.ProductName);
                Assert.Equal("0012345", hub.Hub.Provider.ModuleSerialNumber);
                Assert.Equal("Unknown", hub.Hub.Provider.ModuleFirmwareVersion);
            }
        }

        [Fact]
        public void J17_OffersOnlyANewerImageFromTheNewestFolder()
        {
            using (var setup = new Setup(Properties("1.2.3.4")))
            {
                setup.Image("20260101", "1.9.0.0");
                setup.Image("20261201", "1.3.0.0");
                using (var hub = new HubRun("EM130ContentProvider", Type, 4))
                    Assert.Equal("NewModuleFirmwareAvailable 1.3.0.0", hub.Printed.WaitFor("NewModuleFirmwareAvailable"));
            }
            using (var setup = new Setup(Properties("1.2.3.4")))
            {
                setup.Image("20261201", "1.2.3.4");
                using (var hub = new HubRun("EM130ContentProvider", Type, 4))
                {
                    // The count is taken only after CustomDataChanged has arrived.
                    hub.Printed.WaitFor("CustomDataChanged");
                    Assert.Equal(0, hub.Printed.Count("NewModuleFirmwareAvailable"));
                }
            }
        }

        [Fact]
        public void UnsupportedVersionOrNoFolderOffersNothing()
        {
            using (var setup = new Setup(Properties("00.2.3.4")))
            {
                setup.Image("20261201", "1.3.0.0");
                using (var hub = new HubRun("EM130ContentProvider", Type, 4))
                {
                    hub.Printed.WaitFor("CustomDataChanged");
                    Assert.Equal(0, hub.Printed.Count("NewModuleFirmwareAvailable"));
                }
            }
        }

        [Fact]
        public void J18_InstallUpdatesTheModuleAndVerifiesItsVersion()
        {
            using (var setup = new Setup(Properties("1.2.3.4")))
            {
                setup.Image("20261201", "1.2.4.0");
                using (var hub = new HubRun("EM130ContentProvider", Type, 4))
                {
                    // Install is sent only after the offer has been printed.
                    hub.Printed.WaitFor("NewModuleFirmwareAvailable");
                    hub.Hub.Command("install 1.2.4.0");
                    Assert.NotNull(hub.Printed.WaitFor("ModuleFirmwareInstallCompleted"));
                    // Started and Progress 100 are looked up after Completed has arrived.
                    Assert.Equal("ModuleFirmwareInstallStarted", hub.Printed.WaitFor("ModuleFirmwareInstallStarted"));
                    Assert.NotNull(hub.Printed.WaitFor("ModuleFirmwareInstallProgress 100"));
                    // The simulated module now reports the flashed version, which is how the
                    // provider verifies the install.
                    Assert.Contains("FirmwareVersion=1.2.4.0", setup.ModuleVersion);
                    // User notification is switched back on once the install ends.
                    Assert.Equal("True", setup.Bays.Value("records", "NotifyUserEnable"));
                }
            }
            // A module that never answers again after flashing fails the install once the 25 s wait is over.
            using (var setup = new Setup(Properties("1.2.3.4")))
            {
                setup.Image("20261201", "1.2.4.0");
                using (var hub = new HubRun("EM130ContentProvider", Type, 4))
                {
                    hub.Printed.WaitFor("NewModuleFirmwareAvailable");
                    // On its own thread: a flash that ends before the provider's await runs the rest of the
                    // install inline on the calling thread, and the 500 ms window would pass before the wait.
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => hub.Hub.Command("install 1.2.4.0"));
                    // NotifyUserEnable turns False while the install runs. Waiting for it is what
                    // lets the test delete the device file during the install.
                    Assert.True(Wait.Until(() => setup.Bays.Value("records", "NotifyUserEnable") == "False"));
                    File.Delete(setup.Device.DeviceFile);
                    // The 40 s timeout outlasts the provider's 25 s wait for the module.
                    Assert.NotNull(hub.Printed.WaitFor("ModuleFirmwareInstallFailed", 40000));
                }
            }
        }

        [Fact]
        public void J18_WithoutAFirmwareFolderNothingIsOfferedAndInstallFails_AsForAVersionItCannotVerify()
        {
            // No firmware folder exists: nothing is offered, and an install of a version that was
            // never offered fails before it starts.
            using (new Setup(Properties("1.2.3.4")))
            using (var hub = new HubRun("EM130ContentProvider", Type, 4))
            {
                hub.Printed.WaitFor("CustomDataChanged");
                Assert.Equal(0, hub.Printed.Count("NewModuleFirmwareAvailable"));
                hub.Hub.Command("install 1.2.4.0");
                Assert.NotNull(hub.Printed.WaitFor("ModuleFirmwareInstallFailed"));
                Assert.Equal(0, hub.Printed.Count("ModuleFirmwareInstallStarted"));
            }
            using (var setup = new Setup(Properties("1.2.3.4")))
            {
                // "1.2.4-beta" is not a plain numeric version. Its install must fail and must
                // never report completion.
                setup.Image("20261201", "1.2.4-beta");
                using (var hub = new HubRun("EM130ContentProvider", Type, 4))
                {
                    hub.Printed.WaitFor("CustomDataChanged");
                    hub.Hub.Command("install 1.2.4-beta");
                    Assert.NotNull(hub.Printed.WaitFor("ModuleFirmwareInstallFailed"));
                    Assert.Equal(0, hub.Printed.Count("ModuleFirmwareInstallCompleted"));
                }
            }
        }

        [Fact]
        public void J19_ShortcutToTheTestToolOnlyWhenItIsInstalled()
        {
            using (var setup = new Setup(Properties("1.2.3.4")))
            {
                // The test tool is not installed yet, so there is no shortcut.
                using (var hub = new HubRun("EM130ContentProvider", Type, 4))
                    Assert.Empty(hub.Hub.Provider.DefaultShortcuts);

                string registered = setup.Device.Folder.File("VortexHaLowTest.exe");
                File.WriteAllText(registered, "");
                // The App Paths key's default value points at the file, and the shortcut path must
                // be exactly that file.
                using (var appPath = new MachineKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\VortexHaLowTest.exe"))
                {
                    appPath.Set("", registered);
                    using (var hub = new HubRun("EM130ContentProvider", Type, 4))
                        Assert.Equal(registered, Assert.Single(hub.Hub.Provider.DefaultShortcuts).Path);
                }

                // With the App Paths key disposed, a file at the relative Brimeto/Vortex HaLow
                // Test folder must yield one shortcut named "HaLow Test".
                Directory.CreateDirectory(Path.Combine("Brimeto", "Vortex HaLow Test"));
                File.WriteAllText(Path.Combine("Brimeto", "Vortex HaLow Test", "VortexHaLowTest.exe"), "");
                using (var hub = new HubRun("EM130ContentProvider", Type, 4))
                {
                    var shortcut = Assert.Single(hub.Hub.Provider.DefaultShortcuts);
                    Assert.Equal("HaLow Test", shortcut.Name);
                    Assert.EndsWith("VortexHaLowTest.exe", shortcut.Path);
                }
            }
        }

        [Fact]
        public void J20_CheckDownloadAndCancelAreCancelled()
        {
            using (new Setup(Properties("1.2.3.4")))
            using (var hub = new HubRun("EM130ContentProvider", Type, 4))
            {
                // check, download and cancel-download each print one
                // ModuleFirmwareDownloadCancelled line, three in all.
                hub.Hub.Command("check");
                hub.Hub.Command("download 1.2.4.0");
                hub.Hub.Command("cancel-download");
                Assert.Equal(3, hub.Printed.Count("ModuleFirmwareDownloadCancelled"));
            }
        }
    }
}
