/*
 * Tests EM120Agent in two ways. First it runs the agent as a separate program with command-line
 * options for token (-n), VID (-v), PID (-p) and serial (-s). Second it calls EM120AgentClass
 * methods directly. Each test prepares bay 3 with matching ids and token 77, then watches the
 * bay's files. The "claim" file shows the agent took the module. The "properties" file shows what
 * it published. Deleting the "txt" file is how a test removes the module, after which the agent is
 * expected to end.
 */
extern alias em120;
using System.IO;
using em120::EM120Agent;
using Xunit;

namespace Tests
{
    public class EM120AgentTests
    {
        /// <summary>
        /// USB enumeration key of the port: the serial with the interface function appended, then
        /// the fixed instance "&amp;0000".
        /// </summary>
        private static string PortKey(string serial, string function) =>
            $@"SYSTEM\CurrentControlSet\Enum\USB\VID_09AD&PID_0701\{serial}{function}&0000";

        /// <summary>
        /// VID defaults to the bay's own 09AD, so a test passes another VID to start an agent that
        /// does not match the bay.
        /// </summary>
        private static AgentRun Start(string serial, string vid = "09AD") =>
            new AgentRun("EM120Agent", "Program", "-n", "77", "-v", vid, "-p", "0701", "-s", serial);

        [Fact]
        public void J5_ClaimsItsModuleAndRefusesOthers()
        {
            using (var bays = new BayFolder(3, "09AD", "0701", "E1205", "EM120", token: 77))
            {
                var agent = Start("E1205");
                Assert.True(Wait.Until(() => File.Exists(bays.File("claim"))));
                // The log is read only after the agent has ended, so everything it writes is
                // already in the file.
                File.Delete(bays.File("txt"));
                Assert.True(agent.Ended());
                string log = File.ReadAllText(Path.Combine(BayFolder.ProgramData, "Brimeto/EMPOWER/Modules/EM12X/Logs/em120Agent-log.txt"));
                Assert.Contains("serNum: E1205", log);
                Assert.Contains("System Resource successfully claimed", log);

                // The txt file is written again, and the agent is started with VID 099E against a
                // bay that lists 09AD. That agent must end on its own and leave no claim file.
                File.WriteAllText(bays.File("txt"), "Token=77\nVID=09AD\nPID=0701\n");
                Assert.True(Start("E1205", vid: "099E").Ended());
                Assert.False(File.Exists(bays.File("claim")));
            }
        }

        [Fact]
        public void J6_PortLeadsToTheCirronetVersionFromBootModeAndChangesRepublish()
        {
            using (var bays = new BayFolder(3, "09AD", "0701", "E1206", "EM120", token: 77))
            using (var radio = new Radio(bays.Folder.Path, "Radio=Cirronet\nVersion=2.4.11\nBoot=1\n"))
            using (var port = new MachineKey(PortKey("E1206", "08")))
            {
                // ParentBusNumber under the function-08 port key names the simulated radio's port.
                // The agent reads the Cirronet version through that port, even though the radio is
                // in boot mode.
                port.Set("ParentBusNumber", radio.Port);
                var agent = Start("E1206");

                Assert.True(Wait.Until(() => bays.Value("properties", "FirmwareVersion") == "2.4.11"));
                var properties = bays.Read("properties");
                Assert.Equal("EM120", properties["Product"]);
                Assert.Equal(radio.Port, properties["Cirronet Com Port"]);
                Assert.Equal(radio.Port, properties["Resource.1.Uri"]);

                // Changing the registry value while the agent runs must be picked up, and the new
                // port republished as Resource.1.Uri.
                port.Set("ParentBusNumber", "/dev/ttyUSB7");
                Assert.True(Wait.Until(() => bays.Value("properties", "Resource.1.Uri") == "/dev/ttyUSB7"));

                File.Delete(bays.File("txt"));
                Assert.True(agent.Ended());
            }
        }

        [Fact]
        public void J7_RemovalReleasesTheModuleAndEndsTheAgent()
        {
            using (var bays = new BayFolder(3, "09AD", "0701", "E1207", "EM120", token: 77))
            {
                var agent = Start("E1207");
                Assert.True(Wait.Until(() => File.Exists(bays.File("claim"))));
                File.Delete(bays.File("txt"));
                Assert.True(agent.Ended());
                Assert.False(File.Exists(bays.File("claim")));
            }
        }

        [Fact]
        public void VersionExtractionAndPortKeyFallback()
        {
            using (new BayFolder(3, "09AD", "0701", "E1208", "EM120", token: 77))
            {
                var agent = new EM120AgentClass();
                // A reply starting with "EVT-CD " is accepted as a version. A "VER " reply is
                // refused. A four-character reply throws an ArgumentException rather than
                // returning false.
                Assert.True(agent.ExtractVersionString("EVT-CD 3.0.2\r\n"));
                Assert.False(agent.ExtractVersionString("VER 3.0.2\r\n"));
                Assert.ThrowsAny<System.ArgumentException>(() => agent.ExtractVersionString("EVT1"));

                // Only the function-09 key exists, so asking for function 08 with 09 as the second
                // choice must return the 09 path.
                using (new MachineKey(PortKey("E1208", "09")))
                    Assert.Equal(PortKey("E1208", "09"), agent.ConstructRegKeyPath("09AD", "0701", "E1208", "08", "09"));
            }
        }
    }
}
