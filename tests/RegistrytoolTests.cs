/*
 * Tests registry_tool.Program against a registry.xml in a temp folder. The file lists a dword
 * under HKCU, a string under HKLM and a qword under HKCU, all under a key name unique to the test
 * instance. Dispose deletes that key from both hives along with the folder. The tests check that
 * Main changes nothing on this platform, that only dword and string values are applied, and what
 * readregistry.csv reports.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class RegistrytoolTests : IDisposable
    {
        /// <summary>
        /// The "N" Guid suffix makes the key unique, and xUnit builds a new class instance for each
        /// test, so tests never share registry state.
        /// </summary>
        private readonly string _key = @"Software\RegistryToolTest" + Guid.NewGuid().ToString("N");
        private readonly TempFolder _folder = new TempFolder();

        public RegistrytoolTests()
        {
            File.WriteAllText(_folder.File("registry.xml"),
                "<registry>" +
                $"<HKEY_CURRENT_USER><path>{_key}</path><name>Count</name><value>16</value><valuekind>dword</valuekind></HKEY_CURRENT_USER>" +
                $"<HKEY_LOCAL_MACHINE><path>{_key}</path><name>Mode</name><value>radio</value><valuekind>string</valuekind></HKEY_LOCAL_MACHINE>" +
                $"<HKEY_CURRENT_USER><path>{_key}</path><name>Other</name><value>1</value><valuekind>qword</valuekind></HKEY_CURRENT_USER>" +
                "</registry>");
        }

        /// <summary>
        /// Passing false lets this succeed when a test never created the key in one of the hives.
        /// </summary>
        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(_key, false);
            Registry.LocalMachine.DeleteSubKeyTree(_key, false);
            _folder.Dispose();
        }

        [Fact]
        public void J2_WrongPlatformChangesNothing()
        {
            // The expected outcome is the platform message with no key and no CSV written.
            string printed = Programs.RunMain("registrytool", "registry_tool.Program");

            Assert.Contains("Wrong Platform!!!!!", printed);
            Assert.Null(Registry.CurrentUser.OpenSubKey(_key));
            Assert.Null(Registry.LocalMachine.OpenSubKey(_key));
            Assert.False(File.Exists(_folder.File("readregistry.csv")));
        }

        [Fact]
        public void J3_AppliesDwordAndStringValuesAndSkipsUnknownKinds()
        {
            // The setter methods are called directly with the folder that holds registry.xml.
            var program = new registry_tool.Program();
            program.setregistry_currentuser(_folder.Path);
            program.setregistry_localmachine(_folder.Path);

            using (RegistryKey user = Registry.CurrentUser.OpenSubKey(_key))
            {
                Assert.Equal(16, user.GetValue("Count"));
                Assert.Equal(RegistryValueKind.DWord, user.GetValueKind("Count"));
                // Other is listed with kind qword, which the tool is expected to skip, so no value
                // exists.
                Assert.Null(user.GetValue("Other"));
            }
            using (RegistryKey machine = Registry.LocalMachine.OpenSubKey(_key))
                Assert.Equal("radio", machine.GetValue("Mode"));
        }

        [Fact]
        public void J4_ReportsEveryValueOfTheListedKeysAndTheCount()
        {
            using (RegistryKey user = Registry.CurrentUser.CreateSubKey(_key))
            {
                user.SetValue("Count", 16, RegistryValueKind.DWord);
                user.SetValue("Unlisted", "x");
            }

            // Count is listed in the XML and Unlisted is not, which the Y/N column must show.
            new registry_tool.Program().getregistry(_folder.Path);

            // Carriage returns are dropped before splitting on '\n'. With a final line break, the
            // last element is empty, which is why the count is read from the second-to-last
            // element. It is expected to be 1.
            string[] lines = File.ReadAllText(_folder.File("readregistry.csv")).Replace("\r", "").Split('\n');
            Assert.Contains(lines, l => l.Contains(",Count,16 ,Y"));
            Assert.Contains(lines, l => l.Contains(",Unlisted,x ,N"));
            Assert.Equal("1", lines[lines.Length - 2].Trim());
        }
    }
}
