/*
 * Queries Windows Management Instrumentation for signed drivers, installed hotfixes, devices that
 * report a Configuration Manager error, and installed products, and saves each result set as its
 * own CSV file in one folder. Main passes the process's current directory to four export methods
 * in turn. The methods share no state, so their order only decides which file is written first.
 * Each method builds the header and every row in one string, then writes it with a single
 * WriteLine, which adds one more line break after the last row.
 */
using System;
using System.IO;
using System.Management;

namespace checkversion
{

    class Program
    {
        public void driver(string path)
        {
            string csvName = path + @"\driver.csv";
            // FileMode.Create replaces an earlier driver.csv instead of appending to it.
            FileStream csvFS = new FileStream(csvName, FileMode.Create);
            using StreamWriter csvSW = new StreamWriter(csvFS, System.Text.Encoding.Default);
            string lineStr = "Device ,DriverVersion,deviceID\n";
            // Get runs the query, and each returned object holds one signed driver's record.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_PnPSignedDriver");
            ManagementObjectCollection Devices = searcher.Get();
            foreach (ManagementObject Device in Devices)
            {
                // A null property formats as an empty field; the name is quoted, as it may hold commas.
                lineStr += string.Format("\"{0}\",{1},{2}\n",
                    Device["DeviceName"]?.ToString().Replace("\"", "\"\""),
                    Device["DriverVersion"],
                    Device["DeviceID"]);
            }
            
            // Closing the writer also closes csvFS; the using declaration would dispose it anyway
            // when the method ends.
            csvSW.WriteLine(lineStr);
            csvSW.Close();
        }

        public void hotfix(string path)
        {
            string csvName = path + @"\hotfix.csv";
            FileStream csvFS = new FileStream(csvName, FileMode.Create);
            using StreamWriter csvSW = new StreamWriter(csvFS, System.Text.Encoding.Default);
            string lineStr = "hotfixID\n";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_QuickFixEngineering");
            ManagementObjectCollection hotfixes = searcher.Get();
            foreach (ManagementObject hotfix in hotfixes)
            {
                // Each hotfix ID becomes one unquoted line, and a null ID gives an empty line.
                lineStr += string.Format("{0}\n",
                                hotfix["HotFixID"]);
            }

            csvSW.WriteLine(lineStr);
            csvSW.Close();
        }

        public void yellowbang(string path)
        {
            string csvName = path + @"\yellowbang.csv";
            FileStream csvFS = new FileStream(csvName, FileMode.Create);
            using StreamWriter csvSW = new StreamWriter(csvFS, System.Text.Encoding.Default);
            string lineStr = "devicename,deviceID\n";
            // A nonzero ConfigManagerErrorCode marks a device that Windows reports as having a
            // problem, so only those devices are listed.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select *  FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
            ManagementObjectCollection Devices = searcher.Get();
            foreach (ManagementObject Device in Devices)
            {
                // Quotes inside a name are doubled before the name is wrapped in quotes, so A "B"
                // is written as "A ""B""".
                lineStr += string.Format("\"{0}\",{1}\n",
                                Device["Name"]?.ToString().Replace("\"", "\"\""),
                                Device["DeviceID"]);
            }

            csvSW.WriteLine(lineStr);
            csvSW.Close();
        }

        public void package(string path)
        {
            string csvName = path + @"\package.csv";
            FileStream csvFS = new FileStream(csvName, FileMode.Create);
            using StreamWriter csvSW = new StreamWriter(csvFS, System.Text.Encoding.Default);
            string lineStr = "DeviceName,version\n";
            // Win32_Product lists products installed through Windows Installer.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select *  FROM Win32_Product ");
            ManagementObjectCollection products = searcher.Get();
            foreach (ManagementObject product in products)
            {
                lineStr += string.Format("\"{0}\",{1}\n",
                                product["Name"]?.ToString().Replace("\"", "\"\""),
                                product["version"]);
            }

            csvSW.WriteLine(lineStr);
            csvSW.Close();
        }


        static void Main(string[] args)
        {
            Program program = new Program();

            // The files go to the working directory, which is not necessarily the executable's
            // folder.
            string path = System.Environment.CurrentDirectory;

            program.driver(path);
            program.hotfix(path);
            program.yellowbang(path);
            program.package(path);

            // This prints only after all four exports finish; an exception in one export skips the
            // exports after it and this line.
            Console.WriteLine("finish!!!!!");         
        }
    }

   
}
