// Example of the EM130Common library: prints the HaLow module's info and serial number and, for a
// .bin given on the command line, the firmware version in its header.
using System;
using System.IO;
using EM130Common;

class Program
{
    static void Main(string[] args)
    {
        var manager = new HaLowModuleManager(Path.Combine(Path.GetTempPath(), "EM130Info"));

        if (manager.GetHaLowModuleInfo(out var info))
        {
            foreach (var pair in info)
                Console.WriteLine(pair.Key + ": " + pair.Value);
        }
        else
        {
            Console.WriteLine("No module info");
        }

        Console.WriteLine(Constants.PropSerialNumberName + ": " + (manager.GetSerialNumber(out var error) ?? error?.Message ?? "none"));

        if (args.Length > 0)
        {
            Console.WriteLine(args[0] + ": " + (manager.GetBinaryFirmwareVersion(args[0], out error) ?? error?.Message ?? "no version"));
        }
    }
}
