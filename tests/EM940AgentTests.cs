/*
 * Tests EM940Agent on bay 2 in two ways. First it runs the agent as a separate program with a
 * token (-t 4660), PID, VID, serial and bay number (-b 2). Second it calls EM940AgentClass methods
 * directly. It also tests RegistryMonitor on its own. The agent finds the radio's port through the
 * PortName value under an FTDIBUS device key. The tests drive it through an indications registry
 * key whose value names end in the bay number. As elsewhere, the tests wait for the bay's claim,
 * properties and records files, and delete the txt file to remove the module.
 */
using System.IO;
using EM940Agent;
using RegistryUtils;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class EM940AgentTests
    {
        /// <summary>
        /// The values inside carry the bay number as a suffix, such as SetVbusInSuspend_2 for bay
        /// 2.
        /// </summary>
        private const string Indications = @"SOFTWARE\Brimeto\EMPOWER\EM940\";

        /// <summary>
        /// FTDI enumeration key, built as VID+PID+ followed by the serial and the function suffix.
        /// </summary>
        private static string PortKey(string serial, string function) =>
            $@"SYSTEM\CurrentControlSet\Enum\FTDIBUS\VID_099E+PID_070B+{serial}{function}";

        /// <summary>
        /// "-b 2" ties the agent to bay 2, which matches the BayFolder number and the _2 indication
        /// names.
        /// </summary>
        private static AgentRun Start(string serial, string vid = "099E") =>
            new AgentRun("EM940Agent", "EM940Agent.Program", "-t", "4660", "-p", "070B", "-v", vid, "-s", serial, "-b", "2");

        [Fact]
        public void J8_ClaimsItsModuleRefusesOthersAndLogs()
        {
            using (var bays = new BayFolder(2, "099E", "070B", "BAW0008", "EM940"))
            {
                var agent = Start("BAW0008");
                Assert.True(Wait.Until(() => File.Exists(bays.File("claim"))));
                // The log is read only after the agent has ended, so its lines are already
                // written.
                File.Delete(bays.File("txt"));
                Assert.True(agent.Ended());
                string log = File.ReadAllText(Path.Combine(BayFolder.ProgramData, "Brimeto/EMPOWER/Modules/EM94X/Logs/EM940Agent-log.txt"));
                Assert.Contains("SerialNumber: BAW0008", log);
                Assert.Contains("Connected to ModMan service", log);
            }
            using (var bays = new BayFolder(2, "099E", "070B", "BAW0008", "EM940"))
            {
                // A VID that differs from the bay's makes the agent end without claiming.
                Assert.True(Start("BAW0008", vid: "09AD").Ended());
                Assert.False(File.Exists(bays.File("claim")));
            }
        }

        [Fact]
        public void J9_PortNameLeadsToTheRadioVersionInTheProperties()
        {
            using (var bays = new BayFolder(2, "099E", "070B", "BAW0009", "EM940"))
            using (var radio = new Radio(bays.Folder.Path, "Radio=Mikimoto\nVersion=V1.4.2\nModel=MICMSD900\n"))
            using (var port = new MachineKey(PortKey("BAW0009", "A") + @"\0000\Device Parameters"))
            using (var indications = new MachineKey(Indications))
            {
                // The agent reads PortName from the function-A Device Parameters key and asks the
                // simulated radio there for its version.
                port.Set("PortName", radio.Port);
                var agent = Start("BAW0009");

                Assert.True(Wait.Until(() => bays.Value("properties", "FirmwareVersion") == "V1.4.2"));
                var properties = bays.Read("properties");
                Assert.Equal("EM940", properties["Product"]);
                Assert.Equal(radio.Port, properties["Resource.1.Uri"]);
                Assert.Equal(radio.Port, properties["RTK Radio Com Port"]);
                // The version read is also written back into the indications key, under the bay-2
                // name.
                Assert.Equal("V1.4.2", indications.Get("UpdatedFirmwareVersion_2"));

                File.Delete(bays.File("txt"));
                Assert.True(agent.Ended());
            }
        }

        [Fact]
        public void J10_IndicationsReachTheModuleManager()
        {
            using (var bays = new BayFolder(2, "099E", "070B", "BAW0010", "EM940"))
            using (var indications = new MachineKey(Indications))
            {
                // Set before the agent starts, so its first records must already show
                // VbusOnSuspend False.
                indications.Set("SetVbusInSuspend_2", 0, RegistryValueKind.DWord);
                var agent = Start("BAW0010");
                Assert.True(Wait.Until(() => bays.Value("records", "VbusOnSuspend") == "False"));

                // Changing the DWord while the agent runs must flip the record, so the agent
                // watches this key.
                indications.Set("SetVbusInSuspend_2", 1, RegistryValueKind.DWord);
                Assert.True(Wait.Until(() => bays.Value("records", "VbusOnSuspend") == "True"));

                // A version written into the indications key is republished as the bay's
                // FirmwareVersion.
                indications.Set("UpdatedFirmwareVersion_2", "V2.0.1");
                Assert.True(Wait.Until(() => bays.Value("properties", "FirmwareVersion") == "V2.0.1"));

                File.Delete(bays.File("txt"));
                Assert.True(agent.Ended());
            }
        }

        [Fact]
        public void J11_RemovalReleasesTheModuleAndEndsTheAgent()
        {
            using (var bays = new BayFolder(2, "099E", "070B", "BAW0011", "EM940"))
            using (var radio = new Radio(bays.Folder.Path, "Radio=Mikimoto\nVersion=V1.4.2\nModel=MICMSD900\n"))
            using (var port = new MachineKey(PortKey("BAW0011", "A") + @"\0000\Device Parameters"))
            using (var indications = new MachineKey(Indications))
            {
                port.Set("PortName", radio.Port);
                var agent = Start("BAW0011");
                Assert.True(Wait.Until(() => File.Exists(bays.File("claim"))));
                File.Delete(bays.File("txt"));
                Assert.True(agent.Ended());
                Assert.False(File.Exists(bays.File("claim")));
                // The version read queued before the detach ends after it, and the process lives on.
                Assert.True(Wait.Until(() => "V1.4.2".Equals(indications.Get("UpdatedFirmwareVersion_2"))));
            }
        }

        [Fact]
        public void VersionNeedsTheMarkerAndPortKeyFallsBack()
        {
            using (new BayFolder(2, "099E", "070B", "BAW0012", "EM940"))
            {
                var agent = new EM940AgentClass();
                // The uppercase "V" marker is required. The same text with a lowercase "v" is
                // refused.
                Assert.True(agent.ExtractVersionString("V3.1"));
                Assert.False(agent.ExtractVersionString("v3.1"));

                // With no port key present, the result is an empty string. Once the "&1" key
                // exists, the second function is used instead of "A".
                Assert.Equal("", agent.ConstructRegKeyPath("099E", "070B", "BAW0012", "A", "&1"));
                using (new MachineKey(PortKey("BAW0012", "&1") + @"\0000\Device Parameters"))
                    Assert.Equal(PortKey("BAW0012", "&1") + @"\0000\Device Parameters",
                        agent.ConstructRegKeyPath("099E", "070B", "BAW0012", "A", "&1"));
            }
        }

        [Fact]
        public void RegistryMonitorSeesAValueChange()
        {
            using (var key = new MachineKey(@"SOFTWARE\RegistryMonitorTest"))
            using (var monitor = new RegistryMonitor(RegistryHive.LocalMachine, key.Path))
            {
                int changes = 0;
                // The handler is attached before Start so that the change made next is counted.
                // Exactly one change must arrive within 3000 ms.
                monitor.RegChanged += (s, e) => changes++;
                monitor.Start();
                key.Set("PortName", "/dev/ttyS9");
                Assert.True(Wait.Until(() => changes == 1, 3000));
            }
        }
    }
}
