/*
 * Runs the checkversion program's Main in a temporary folder, with the WMI_REPOSITORY environment
 * variable pointing it at a test data file. Then it checks that the run printed its closing line
 * and wrote four CSV files: the driver, hotfix, yellowbang and package inventories.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class CheckversionTests
    {
        [Fact]
        public void J1_WritesTheFourInventoriesFromWmi()
        {
            using (var folder = new TempFolder())
            {
                // The variable is process-wide, so it is cleared in the finally block even when
                // the run or the assertion throws. Otherwise later tests in the same process would
                // still see it.
                Environment.SetEnvironmentVariable("WMI_REPOSITORY", Programs.Data("wmi.txt"));
                try
                {
                    string printed = Programs.RunMain("checkversion", "checkversion.Program");
                    Assert.Contains("finish!!!!!", printed);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
                }

                Assert.Contains("\"Radio Bridge\",2.12.28,USB\\VID_099E&PID_070B", File.ReadAllText(folder.File("driver.csv")));
                Assert.Contains("KB4023057", File.ReadAllText(folder.File("hotfix.csv")));
                string yellowbang = File.ReadAllText(folder.File("yellowbang.csv"));
                Assert.Contains("Broken Modem", yellowbang);
                // The yellowbang list must hold the device with a problem and leave out the device
                // that works.
                Assert.DoesNotContain("Working Hub", yellowbang);
                Assert.Contains("\"Module Tools\",1.4.2", File.ReadAllText(folder.File("package.csv")));
            }
        }
    }
}
