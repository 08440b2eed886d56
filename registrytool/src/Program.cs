/*
 * Applies the registry values listed in registry.xml, in the given folder, to the five root hives,
 * then reads the affected keys back into a CSV report. Main runs the five setregistry methods,
 * each of which loads the XML again and handles only the nodes under its own hive element. Only
 * after those does Main call getregistry, so the report shows the values just written. Each XML
 * node is expected to have path, name, value and valuekind children. The methods share no fields;
 * each takes the folder that holds both the XML and the CSV.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text;
using System.Xml;
using PELDATIXBU10;

namespace registry_tool
{
    class Program
    {
        //讀取registry.xml文件內容  寫出到readregistry.csv
        public void getregistry(string path)
        {
            // The report is written next to registry.xml, and FileMode.Create overwrites any
            // report from an earlier run.
            string csvName = path + "\\readregistry.csv";
            // Counts the rows marked Y across all five hives; the total is appended as a bare
            // number after the last row.
            int matches = 0;
            FileStream fp = new FileStream(csvName, FileMode.Create);
            StreamWriter sw = new StreamWriter(fp, Encoding.Default);
            // The whole report is built in this string and written once at the end, so no rows
            // reach the file until all five hives have been read.
            String s = "path,Name,value,Y/N \n";
            XmlDocument xml = new XmlDocument();
            xml.Load(path + "\\registry.xml");
            String match = "y";
            // CreateSubKey opens the key, or creates it if it is missing. A node without a path,
            // name or value child makes the indexer return null, and reading InnerText then
            // throws.
            foreach (XmlNode node in xml.SelectNodes("/registry/HKEY_CURRENT_USER"))
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(node["path"].InnerText);
                // Every value under the key gets a row, not just the configured one. For example,
                // a key with three values where one matches yields three rows: one Y and two N.
                foreach (string keyname in key.GetValueNames())
                {


                    // A row is Y only when both the value name and the value's ToString text equal
                    // the XML text, using case-sensitive string comparison. A DWORD stored as 1
                    // gives "1", so an XML value of "1" matches.
                    if (keyname == node["name"].InnerText && key.GetValue(keyname).ToString() == node["value"].InnerText)
                    {
                        match = "Y";
                        matches += 1;
                    }
                    else
                    {
                        match = "N";
                    }
                    // key.Name is the full path including the hive name, and the format puts a
                    // space between the value and the following comma.
                    s += string.Format("{0},{1},{2} ,{3}\n", key.Name, keyname, key.GetValue(keyname), match);

                }
            }
            // HKEY_LOCAL_MACHINE nodes are checked the same way, and their rows follow the
            // HKEY_CURRENT_USER rows.
            foreach (XmlNode node in xml.SelectNodes("/registry/HKEY_LOCAL_MACHINE"))
            {
                using RegistryKey key = Registry.LocalMachine.CreateSubKey(node["path"].InnerText);
                foreach (string keyname in key.GetValueNames())
                {
                    if (keyname == node["name"].InnerText && key.GetValue(keyname).ToString() == node["value"].InnerText)
                    {
                        match = "Y";
                        matches += 1;
                    }
                    else
                    {
                        match = "N";
                    }
                    s += string.Format("{0},{1},{2} ,{3}\n", key.Name, keyname, key.GetValue(keyname), match);
                }
            }

            // HKEY_CLASSES_ROOT rows come third in the report.
            foreach (XmlNode node in xml.SelectNodes("/registry/HKEY_CLASSES_ROOT"))
            {
                using RegistryKey key = Registry.ClassesRoot.CreateSubKey(node["path"].InnerText);
                foreach (string keyname in key.GetValueNames())
                {
                    if (keyname == node["name"].InnerText && key.GetValue(keyname).ToString() == node["value"].InnerText)
                    {
                        match = "Y";
                        matches += 1;
                    }
                    else
                    {
                        match = "N";
                    }
                    s += string.Format("{0},{1},{2} ,{3}\n", key.Name, keyname, key.GetValue(keyname), match);
                }
            }

            // HKEY_USERS rows come fourth; node paths are relative to that hive's root.
            foreach (XmlNode node in xml.SelectNodes("/registry/HKEY_USERS"))
            {
                using RegistryKey key = Registry.Users.CreateSubKey(node["path"].InnerText);
                foreach (string keyname in key.GetValueNames())
                {
                    if (keyname == node["name"].InnerText && key.GetValue(keyname).ToString() == node["value"].InnerText)
                    {
                        match = "Y";
                        matches += 1;
                    }
                    else
                    {
                        match = "N";
                    }
                    s += string.Format("{0},{1},{2} ,{3}\n", key.Name, keyname, key.GetValue(keyname), match);
                }
            }
            // HKEY_CURRENT_CONFIG rows come last, just before the match count.
            foreach (XmlNode node in xml.SelectNodes("/registry/HKEY_CURRENT_CONFIG"))
            {
                using RegistryKey key = Registry.CurrentConfig.CreateSubKey(node["path"].InnerText);
                foreach (string keyname in key.GetValueNames())
                {

                    if (keyname == node["name"].InnerText && key.GetValue(keyname).ToString() == node["value"].InnerText)
                    {
                        match = "Y";
                        matches += 1;
                    }
                    else
                    {
                        match = "N";
                    }
                    s += string.Format("{0},{1},{2} ,{3}\n", key.Name, keyname, key.GetValue(keyname), match);
                }
            }

            // Appends the count straight after the last row's newline, with no label or column.
            s += matches;
            sw.WriteLine(s);
            // Closing the writer flushes the buffered text and closes the FileStream under it.
            sw.Close();
        }

        //current_user中的修改項
        public void setregistry_currentuser(string path)
        {
            XmlDocument xml = new XmlDocument();
            // Each set method loads registry.xml again, so edits made to the file between calls
            // would be picked up.
            xml.Load(path + "\\registry.xml");
            XmlNodeList nodeList = xml.SelectNodes("/registry/HKEY_CURRENT_USER");
            foreach (XmlNode node in nodeList)
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(node["path"].InnerText);
                // valuekind is compared case-sensitively; a node whose kind is neither "dword" nor
                // "string" is skipped and nothing is written for it.
                if (node["valuekind"].InnerText == "dword")
                {
                    // The value text is passed with the DWord kind, and SetValue converts it to a
                    // 32-bit integer.
                    key.SetValue(node["name"].InnerText, node["value"].InnerText, RegistryValueKind.DWord);
                }
                else if (node["valuekind"].InnerText == "string")
                {
                    key.SetValue(node["name"].InnerText, node["value"].InnerText, RegistryValueKind.String);
                }
            }

        }

        //users中的修改項
        public void setregistry_user(string path)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(path + "\\registry.xml");
            // HKEY_USERS paths start below that hive, so they begin with a user's subkey name.
            XmlNodeList nodeList = xml.SelectNodes("/registry/HKEY_USERS");
            foreach (XmlNode node in nodeList)
            {
                using RegistryKey key = Registry.Users.CreateSubKey(node["path"].InnerText);
                if (node["valuekind"].InnerText == "dword")
                {
                    key.SetValue(node["name"].InnerText, node["value"].InnerText, RegistryValueKind.DWord);
                }
                else if (node["valuekind"].InnerText == "string")
                {
                    key.SetValue(node["name"].InnerText, node["value"].InnerText, RegistryValueKind.String);
                }
            }
        }

        //root中的修改項
        public void setregistry_root(string path)
        {

            XmlDocument xml = new XmlDocument();
            xml.Load(path + "\\registry.xml");
            // Nodes under HKEY_CLASSES_ROOT are applied with the same dword/string rules as the
            // other hives.
            XmlNodeList nodeList = xml.SelectNodes("/registry/HKEY_CLASSES_ROOT");
            foreach (XmlNode node in nodeList)
            {
                using RegistryKey key = Registry.ClassesRoot.CreateSubKey(node["path"].InnerText);
                if (node["valuekind"].InnerText == "dword")
                {
                    key.SetValue(node["name"].InnerText, node["value"].InnerText, RegistryValueKind.DWord);
                }
                else if (node["valuekind"].InnerText == "string")
                {
                    key.SetValue(node["name"].InnerText, node["value"].InnerText, RegistryValueKind.String);
                }
            }
        }

        //localmachine中的修改項
        public void setregistry_localmachine(string path)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(path + "\\registry.xml");
            // HKEY_LOCAL_MACHINE nodes follow the same path, name, value and valuekind layout.
            XmlNodeList nodeList = xml.SelectNodes("/registry/HKEY_LOCAL_MACHINE");
            foreach (XmlNode node in nodeList)
            {
               using RegistryKey key = Registry.LocalMachine.CreateSubKey(node["path"].InnerText);
                if (node["valuekind"].InnerText == "dword")
                {
                    key.SetValue(node["name"].InnerText, node["value"].InnerText, RegistryValueKind.DWord);
                }
                else if (node["valuekind"].InnerText == "string")
                {
                    key.SetValue(node["name"].InnerText, node["value"].InnerText, RegistryValueKind.String);
                }
            }
        }

        //current_config中的修改項
        public void setregistry_currentconfig(string path)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(path + "\\registry.xml");
            // HKEY_CURRENT_CONFIG is the last hive written before Main reads everything back.
            XmlNodeList nodeList = xml.SelectNodes("/registry/HKEY_CURRENT_CONFIG");
            foreach (XmlNode node in nodeList)
            {
                using RegistryKey key = Registry.CurrentConfig.CreateSubKey(node["path"].InnerText);
                if (node["valuekind"].InnerText == "dword")
                {
                    key.SetValue(node["name"].InnerText, node["value"].InnerText, RegistryValueKind.DWord);
                }
                else if (node["valuekind"].InnerText == "string")
                {
                    key.SetValue(node["name"].InnerText, node["value"].InnerText, RegistryValueKind.String);
                }
            }

        }
        static void Main(string[] args)
        {

            GENERAL BU10 = new GENERAL();
            // Registry writes and the report happen only when BU10Project returns true; otherwise
            // a message is printed and nothing is touched.
            if (BU10.BU10Project())
            {
                Program getregistrydata = new Program();
                // The current working directory is used, not the program's own folder, so
                // registry.xml must be in the folder the tool is started from.
                String curPath = System.Environment.CurrentDirectory;
                // All five hives are written before getregistry runs, so the Y/N report checks the
                // values this run has just set.
                getregistrydata.setregistry_currentuser(curPath);
                getregistrydata.setregistry_user(curPath);
                getregistrydata.setregistry_root(curPath);
                getregistrydata.setregistry_localmachine(curPath);
                getregistrydata.setregistry_currentconfig(curPath);
                getregistrydata.getregistry(curPath);
                // The message asks for a key press, but the program does not wait for one.
                Console.WriteLine("Finish!!!press any key to continue~");
            }
            else
                Console.WriteLine("Wrong Platform!!!!!");                
        }
    }
}
