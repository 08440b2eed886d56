using System;
using System.IO;
using System.Management;

namespace checkversion
{

    /// <summary>
    /// Each method runs one WMI query and writes one CSV, named after the method, into the given
    /// folder.
    /// </summary>
    class Program
    {
        public void driver(string path)
        {
            string csvName = path + @"\driver.csv";
            // FileMode.Create replaces any existing file, so each run overwrites the previous
            // output.
            FileStream csvFS = new FileStream(csvName, FileMode.Create);
            // Encoding.Default is the machine's ANSI code page, not UTF-8.
            using StreamWriter csvSW = new StreamWriter(csvFS, System.Text.Encoding.Default);
            string lineStr = "Device ,DriverVersion,deviceID\n";
            ManagementObjectSearcher searcher;
            searcher =new ManagementObjectSearcher("Select * from Win32_PnPSignedDriver");
            ManagementObjectCollection Devices = searcher.Get();
            foreach (ManagementObject Device in Devices)
            {
                // A null property formats as an empty field; the name is quoted, as it may hold commas.
                string Aline = string.Format("\"{0}\",{1},{2}\n",
                    Device["DeviceName"]?.ToString().Replace("\"", "\"\""),
                    Device["DriverVersion"],
                    Device["DeviceID"]);
                lineStr += Aline;
            }
            
            csvSW.WriteLine(lineStr);
            csvSW.Close();
        }

        public void hotfix(string path)
        {
            string csvName = path + @"\hotfix.csv";
            FileStream csvFS = new FileStream(csvName, FileMode.Create);
            using StreamWriter csvSW = new StreamWriter(csvFS, System.Text.Encoding.Default);
            string lineStr = "hotfixID\n";
            ManagementObjectSearcher searcher;
            searcher = new ManagementObjectSearcher("Select * from Win32_QuickFixEngineering");
            ManagementObjectCollection Devices = searcher.Get();
            foreach (ManagementObject Device in Devices)
            {
                string Aline = string.Format("{0}\n",
                                Device["HotFixID"]);
                lineStr += Aline;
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
            ManagementObjectSearcher searcher;
            // A nonzero ConfigManagerErrorCode marks a device with a reported problem; if no
            // device has one, the file holds only the header.
            searcher = new ManagementObjectSearcher("Select *  FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
            ManagementObjectCollection Devices = searcher.Get();
            foreach (ManagementObject Device in Devices)
            {
                string Aline = string.Format("\"{0}\",{1}\n",
                                Device["Name"]?.ToString().Replace("\"", "\"\""),
                                Device["DeviceID"]);
                lineStr += Aline;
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
            ManagementObjectSearcher searcher;
            // Win32_Product lists only software installed through Windows Installer, so programs
            // installed any other way do not appear in package.csv.
            searcher = new ManagementObjectSearcher("Select *  FROM Win32_Product ");
            ManagementObjectCollection Devices = searcher.Get();
            foreach (ManagementObject Device in Devices)
            {
                string Aline = string.Format("\"{0}\",{1}\n",
                                Device["Name"]?.ToString().Replace("\"", "\"\""),
                                Device["version"]);
                lineStr += Aline;
            }

            csvSW.WriteLine(lineStr);
            csvSW.Close();
        }


        static void Main(string[] args)
        {
            Program pro = new Program();

            string path = System.Environment.CurrentDirectory;//get current fold

            // These run in turn, so an exception in one skips the remaining files and the final
            // message.
            pro.driver(path);
            pro.hotfix(path);
            pro.yellowbang(path);
            pro.package(path);

            Console.WriteLine("finish!!!!!");         
        }
    }

   
}
