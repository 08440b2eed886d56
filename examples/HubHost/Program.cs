// The hub's part of the example: HubHost <provider assembly> <provider type> <bay>
// creates the content provider, calls OnCreate for the bay and prints every event it raises (and
// the provider's properties after BasicDataChanged). Commands on standard input: check,
// download [version], cancel-download, install [version], cancel-install, destroy.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Brimeto.Empower.Hub.SDK;

namespace HubHost
{
    /// <summary>
    /// Loads a content provider from an assembly, prints each event it raises to one writer, and
    /// turns typed commands into provider calls. Main feeds it lines from standard input.
    /// </summary>
    public class Hub
    {
        private readonly TextWriter _out;

        public IEmpowerContentProvider Provider { get; }

        public Hub(string assemblyPath, string typeName, TextWriter output)
        {
            // The synchronized wrapper runs writes from event handlers and from Command through
            // one lock, whichever thread raises them.
            _out = TextWriter.Synchronized(output);
            // With throwOnError set to true, an unknown type name fails here instead of passing
            // null to CreateInstance. The type needs a public parameterless constructor and must
            // implement IEmpowerContentProvider, or the cast throws.
            Provider = (IEmpowerContentProvider)Activator.CreateInstance(
                Assembly.LoadFrom(assemblyPath).GetType(typeName, true));

            // Every subscription is made in the constructor, before Main calls OnCreate, so events
            // raised during OnCreate are printed too.
            var p = Provider;
            p.UnrecoverableErrorOccurred += () => Print("UnrecoverableErrorOccurred");
            p.NotifyUser += (category, text) => Print("NotifyUser", category, text);
            p.ModuleFirmwareUpdateCheckStarted += () => Print("ModuleFirmwareUpdateCheckStarted");
            p.ModuleFirmwareUpdateCheckCompleted += v => Print("ModuleFirmwareUpdateCheckCompleted", v);
            p.ModuleFirmwareUpdateCheckFailed += () => Print("ModuleFirmwareUpdateCheckFailed");
            p.ModuleFirmwareDownloadVersionUnavailable += () => Print("ModuleFirmwareDownloadVersionUnavailable");
            p.ModuleFirmwareDownloadStarted += () => Print("ModuleFirmwareDownloadStarted");
            p.ModuleFirmwareDownloadProgress += percent => Print("ModuleFirmwareDownloadProgress", percent);
            p.ModuleFirmwareDownloadCompleted += v => Print("ModuleFirmwareDownloadCompleted", v);
            p.ModuleFirmwareDownloadFailed += () => Print("ModuleFirmwareDownloadFailed");
            p.ModuleFirmwareDownloadCancelled += () => Print("ModuleFirmwareDownloadCancelled");
            p.NewModuleFirmwareAvailable += v => Print("NewModuleFirmwareAvailable", v);
            p.ModuleFirmwareInstallStarted += () => Print("ModuleFirmwareInstallStarted");
            p.ModuleFirmwareInstallProgress += (percent, text) => Print("ModuleFirmwareInstallProgress", percent, text);
            p.ModuleFirmwareInstallCompleted += () => Print("ModuleFirmwareInstallCompleted");
            p.ModuleFirmwareInstallFailed += () => Print("ModuleFirmwareInstallFailed");
            p.ModuleFirmwareInstallCancelled += () => Print("ModuleFirmwareInstallCancelled");
            // Custom data is printed as Name=Value pairs joined by "; ".
            p.CustomDataChanged += data => Print("CustomDataChanged", string.Join("; ", data.Select(d => d.Name + "=" + d.Value)));
            p.BasicDataChanged += () =>
            {
                Print("BasicDataChanged");
                // After BasicDataChanged the provider's current properties are read back. The
                // vendor and product IDs are printed as four hex digits, so 0x1A2 appears as 01A2.
                _out.WriteLine($"  Manufacturer={p.Manufacturer}; ProductName={p.ProductName}; ModuleFirmwareVersion={p.ModuleFirmwareVersion}; " +
                               $"ModuleSerialNumber={p.ModuleSerialNumber}; ModuleVendorID={p.ModuleVendorID:X4}; ModuleProductID={p.ModuleProductID:X4}; " +
                               $"ModuleFirmwareUpdateFlags={p.ModuleFirmwareUpdateFlags}; " +
                               $"DefaultShortcuts={string.Join(", ", p.DefaultShortcuts.Select(s => s.Name + " -> " + s.Path))}");
            };
        }

        private void Print(string name, params object[] args)
        {
            // With no arguments only the name is printed. Otherwise the arguments are joined by
            // spaces and a null shows as "(null)": Print("ModuleFirmwareInstallProgress", 40,
            // null) gives "ModuleFirmwareInstallProgress 40 (null)".
            _out.WriteLine(args.Length == 0 ? name : name + " " + string.Join(" ", args.Select(a => a ?? "(null)")));
        }

        /// <summary>Carries out one typed command; false once the provider is destroyed.</summary>
        public bool Command(string line)
        {
            // The line is split into at most two parts, so the version keeps its spaces: "download
            // 1.2 beta" gives the command "download" and the version "1.2 beta". A missing version
            // is passed as "".
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string version = words.Length > 1 ? words[1] : "";
            // Command names match case-sensitively, and a blank line trims to "" and does nothing.
            switch (words[0])
            {
                case "check": Provider.StartModuleFirmwareUpdateCheck(); break;
                case "download": Provider.StartModuleFirmwareDownload(version); break;
                case "cancel-download": Provider.CancelModuleFirmwareDownload(); break;
                case "install": Provider.StartModuleFirmwareInstall(version); break;
                case "cancel-install": Provider.CancelModuleFirmwareInstall(); break;
                // OnDestroy runs before Dispose. Returning false ends the input loop, so no later
                // command reaches the disposed provider.
                case "destroy":
                    Provider.OnDestroy();
                    Provider.Dispose();
                    return false;
                case "": break;
                default: _out.WriteLine("Commands: check, download [version], cancel-download, install [version], cancel-install, destroy"); break;
            }
            return true;
        }

        static void Main(string[] args)
        {
            // uint.Parse below throws if the bay is not a non-negative integer.
            if (args.Length < 3)
            {
                Console.WriteLine("HubHost <provider assembly> <provider type> <bay>");
                return;
            }
            var hub = new Hub(args[0], args[1], Console.Out);
            hub.Provider.OnCreate(uint.Parse(args[2]));
            string line;
            // The loop also ends at end of input, where ReadLine returns null; in that case the
            // provider is neither destroyed nor disposed.
            while ((line = Console.ReadLine()) != null && hub.Command(line))
            {
            }
        }
    }
}
