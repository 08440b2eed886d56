/*
 * Runs the EM940 content provider inside a hub for bay 5 and checks its printed lines, provider
 * properties, registry indications and radio state. Each Setup holds a bay folder, a simulated
 * Mikimoto radio and a properties file. The radio is built from its version, model and boot flag.
 * The properties file names the radio's port. Setup also opens the indications key with
 * SetVbusInSuspend_5 set to 0. The last tests call two private methods by reflection to check
 * version comparison and radio model lookup.
 */
using System;
using System.IO;
using System.Reflection;
using Brimeto.Empower.EM940;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>The provider keeps its log under CommonApplicationData.</summary>
    public sealed class BrimetoFolder : IDisposable
    {
        private readonly MachineFolder _folder = new MachineFolder(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brimeto"));

        public void Dispose() => _folder.Dispose();
    }

    public class EM940ContentProviderTests : IClassFixture<BrimetoFolder>
    {
        /// <summary>
        /// Full type name that each HubRun loads from the BrimetoEmpowerEM940 assembly.
        /// </summary>
        private const string Type = "Brimeto.Empower.EM940.EM940ContentProvider";

        /// <summary>Bay 5 with the properties its agent stored, its radio, and the content provider indications key.</summary>
        private sealed class Setup : IDisposable
        {
            public readonly BayFolder Bays;
            public readonly Radio Radio;
            /// <summary>
            /// Opened for each Setup and disposed first in Dispose, so each test starts from its
            /// own copy of the key.
            /// </summary>
            public readonly MachineKey Indications = new MachineKey(@"SOFTWARE\Brimeto\EMPOWER\EM940");

            /// <summary>
            /// radioVersion is what the simulated radio reports. boot writes Boot=1 into its state.
            /// serial becomes the bay's serial number.
            /// </summary>
            public Setup(string radioVersion, bool boot = false, string serial = "BAW0042")
            {
                Bays = new BayFolder(5, "099E", "070B", serial, "EM940");
                Radio = new Radio(Bays.Folder.Path, $"Radio=Mikimoto\nVersion={radioVersion}\nModel=MICMSD900\nBoot={(boot ? 1 : 0)}\n");
                WriteProperties();
                Indications.Set("SetVbusInSuspend_5", 0, RegistryValueKind.DWord);
            }

            /// <summary>
            /// A null port means the radio's own port. The file always says V1.4.2, while the
            /// provider reports the version read from the radio. For example, a V1.5.0 radio is
            /// shown as V1.5.0.
            /// </summary>
            public void WriteProperties(string port = null, string extra = "") =>
                File.WriteAllText(Bays.File("properties"),
                    $"Product=EM940\nDescription=EM940 RTK Radio Link (900 MHz / 400 MHz)\nResource.1.Uri={port ?? Radio.Port}\nFirmwareVersion=V1.4.2\n{extra}");

            public void Dispose()
            {
                Indications.Dispose();
                Radio.Dispose();
                Bays.Dispose();
            }
        }

        [Fact]
        public void J21_PublishesPropertiesAndTheRadioVersionAndOffersNewerFirmware()
        {
            using (var setup = new Setup("V1.4.2"))
            using (var hub = new HubRun("BrimetoEmpowerEM940", Type, 5))
            {
                // The radio reports V1.4.2, so V1.5.0 is offered. The custom data names the
                // radio's port as the site radio.
                Assert.Equal("NewModuleFirmwareAvailable V1.5.0", hub.Printed.WaitFor("NewModuleFirmwareAvailable"));
                Assert.Equal($"CustomDataChanged Description=EM940 RTK Radio Link (900 MHz / 400 MHz); Serial Ports=Site radio: {setup.Radio.Port}",
                    hub.Printed.WaitFor("CustomDataChanged"));
                Assert.Equal("V1.4.2", hub.Hub.Provider.ModuleFirmwareVersion);
                Assert.Equal("BAW0042", hub.Hub.Provider.ModuleSerialNumber);
            }
            using (new Setup("V1.5.0"))
            using (var hub = new HubRun("BrimetoEmpowerEM940", Type, 5))
            {
                // The radio already reports V1.5.0, so nothing is offered. Two BasicDataChanged
                // lines mark that publishing is done.
                Assert.True(Wait.Until(() => hub.Printed.Count("BasicDataChanged") == 2));
                Assert.Equal("V1.5.0", hub.Hub.Provider.ModuleFirmwareVersion);
                Assert.Equal(0, hub.Printed.Count("NewModuleFirmwareAvailable"));
            }
            // A radio in boot mode is offered V1.5.0 even though it reports that same version.
            using (new Setup("V1.5.0", boot: true))
            using (var hub = new HubRun("BrimetoEmpowerEM940", Type, 5))
                Assert.Equal("NewModuleFirmwareAvailable V1.5.0", hub.Printed.WaitFor("NewModuleFirmwareAvailable"));
            // The model, and with it the description, comes from the serial number just read.
            using (new Setup("V1.4.2", serial: "BAY0042"))
            using (var hub = new HubRun("BrimetoEmpowerEM940", Type, 5))
                Assert.StartsWith("CustomDataChanged Description=EM940 RTK Radio Link (400 MHz only);", hub.Printed.WaitFor("CustomDataChanged"));
        }

        [Fact]
        public void J22_RepublishesOnlyChangesAndRestoresDefaultsOnRemoval()
        {
            using (var setup = new Setup("V1.4.2"))
            using (var hub = new HubRun("BrimetoEmpowerEM940", Type, 5))
            {
                // Waits for the startup offer so the first CustomDataChanged has already been
                // printed.
                hub.Printed.WaitFor("NewModuleFirmwareAvailable");
                // An added property that is not published must not cause another CustomDataChanged
                // line, even after 1.5 s.
                setup.WriteProperties(extra: "Class=Radio\n");
                System.Threading.Thread.Sleep(1500);
                Assert.Equal(1, hub.Printed.Count("CustomDataChanged"));

                // A new port is republished. The longer prefix picks out the republished line.
                setup.WriteProperties("/dev/ttyUSB3");
                Assert.Equal("CustomDataChanged Description=EM940 RTK Radio Link (900 MHz / 400 MHz); Serial Ports=Site radio: /dev/ttyUSB3",
                    hub.Printed.WaitFor("CustomDataChanged Description=EM940 RTK Radio Link (900 MHz / 400 MHz); Serial Ports=Site radio: /dev"));

                // Removing the module resets the firmware version to "" and the serial number to
                // "Unknown".
                File.Delete(setup.Bays.File("txt"));
                Assert.True(Wait.Until(() => hub.Hub.Provider.ModuleFirmwareVersion == ""));
                Assert.Equal("Unknown", hub.Hub.Provider.ModuleSerialNumber);

                // A 400-only module inserted in its place is described by its own serial number.
                File.WriteAllText(setup.Bays.File("txt"), "Token=4660\nVID=099E\nPID=070B\nSerialNumber=BAY0043\nModel=EM940\n");
                Assert.NotNull(hub.Printed.WaitFor("CustomDataChanged Description=EM940 RTK Radio Link (400 MHz only)"));
            }
        }

        [Fact]
        public void J23_InstallUpgradesTheRadioAndResetsTheFlags()
        {
            using (var setup = new Setup("V1.4.2"))
            using (var hub = new HubRun("BrimetoEmpowerEM940", Type, 5))
            {
                hub.Printed.WaitFor("NewModuleFirmwareAvailable");
                hub.Hub.Command("install V1.5.0");

                // Install flashes the radio, then writes the new version to the indications key.
                // It leaves SetVbusInSuspend_5 at 0 and turns user notification back on.
                Assert.NotNull(hub.Printed.WaitFor("ModuleFirmwareInstallCompleted"));
                Assert.NotNull(hub.Printed.WaitFor("ModuleFirmwareInstallProgress 100"));
                Assert.Contains("Version=V1.5.0", File.ReadAllText(setup.Radio.StateFile));
                Assert.Equal("V1.5.0", setup.Indications.Get("UpdatedFirmwareVersion_5"));
                Assert.Equal(0, setup.Indications.Get("SetVbusInSuspend_5"));
                Assert.Equal("True", setup.Bays.Value("records", "NotifyUserEnable"));
            }
            using (var setup = new Setup("V1.2.0", boot: true, serial: "BAY0042"))
            using (var hub = new HubRun("BrimetoEmpowerEM940", Type, 5))
            {
                // A BAY serial in boot mode at V1.2.0 is offered V1.3.2, not the V1.5.0 offered to
                // the BAW radio.
                Assert.Equal("NewModuleFirmwareAvailable V1.3.2", hub.Printed.WaitFor("NewModuleFirmwareAvailable"));
                hub.Hub.Command("install V1.3.2");
                Assert.NotNull(hub.Printed.WaitFor("ModuleFirmwareInstallCompleted"));
                Assert.Contains("Version=V1.3.2", File.ReadAllText(setup.Radio.StateFile));
                Assert.Equal("V1.3.2", setup.Indications.Get("UpdatedFirmwareVersion_5"));
                Assert.Equal(0, setup.Indications.Get("SetVbusInSuspend_5"));
            }
            using (var setup = new Setup("V1.4.2"))
            using (var hub = new HubRun("BrimetoEmpowerEM940", Type, 5))
            {
                hub.Printed.WaitFor("NewModuleFirmwareAvailable");
                // The radio is gone before install, so the install fails and no version is written
                // to the indications key.
                setup.Radio.Dispose();
                hub.Hub.Command("install V1.5.0");
                Assert.NotNull(hub.Printed.WaitFor("ModuleFirmwareInstallFailed"));
                Assert.Null(setup.Indications.Get("UpdatedFirmwareVersion_5"));
            }
        }

        [Fact]
        public void J24_NoOnlineUpdateAndInstallCannotBeCancelled()
        {
            using (new Setup("V1.5.0"))
            using (var hub = new HubRun("BrimetoEmpowerEM940", Type, 5))
            {
                // Each of the four commands prints exactly one reply: the check fails, the
                // download fails, download cancel is acknowledged, and install cancel is refused
                // with a notification.
                hub.Hub.Command("check");
                hub.Hub.Command("download V1.6.0");
                hub.Hub.Command("cancel-download");
                hub.Hub.Command("cancel-install");
                Assert.Equal(1, hub.Printed.Count("ModuleFirmwareUpdateCheckFailed"));
                Assert.Equal(1, hub.Printed.Count("ModuleFirmwareDownloadFailed"));
                Assert.Equal(1, hub.Printed.Count("ModuleFirmwareDownloadCancelled"));
                Assert.Equal(1, hub.Printed.Count("NotifyUser Info Unable to cancel Firmware Upgrade"));
            }
        }

        /// <summary>
        /// Builds a new provider for every call and invokes a non-public instance method by name.
        /// The result comes back as an object.
        /// </summary>
        private static object Call(string method, params object[] args) =>
            typeof(EM940ContentProvider).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(new EM940ContentProvider(), args);

        /// <summary>
        /// "v1.2" vs "1.2.1" is newer because of the extra field. "1.10" vs "1.9" is not, because
        /// 10 &gt; 9 as numbers. "1.5" adds nothing over "V1.5.0". "1.x" cannot be compared.
        /// </summary>
        [Theory]
        [InlineData("v1.2", "1.2.1", true)]
        [InlineData("1.10", "1.9", false)]
        [InlineData("V1.5.0", "1.5", false)]
        [InlineData("1.x", "1.5", false)]
        public void NewVersionComparesNumbersFieldByField(string current, string carried, bool newer)
        {
            Assert.Equal(newer, Call("NewVersionAvailable", current, carried));
        }

        [Fact]
        public void RadioModelFromTheSerialPrefix()
        {
            // The first three characters decide the model: BAW gives MICMSD900, BAY gives
            // MICMDL400. Lowercase letters, or fewer than three characters, give NONE.
            Assert.Equal(SrlDotNet.SrlDefines.RadioModelMikimoto.MICMSD900, Call("GetRadioModelFromSerial", "BAW0042"));
            Assert.Equal(SrlDotNet.SrlDefines.RadioModelMikimoto.MICMDL400, Call("GetRadioModelFromSerial", "BAY0042"));
            Assert.Equal(SrlDotNet.SrlDefines.RadioModelMikimoto.NONE, Call("GetRadioModelFromSerial", "bay0042"));
            Assert.Equal(SrlDotNet.SrlDefines.RadioModelMikimoto.NONE, Call("GetRadioModelFromSerial", "BA"));
        }
    }
}
