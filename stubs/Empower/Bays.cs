// Stand-in for the Module Manager service: the module bays are files in the folder named by the
// environment variable EMPOWER_BAYS. All files hold "Name=value" lines.
//   bay<N>.txt         written by the user: a module sits in bay N (Token, VID, PID, SerialNumber, Model)
//   bay<N>.properties  the properties the bay's agent stored
//   bay<N>.claim       present while an agent holds the bay
//   bay<N>.records     what the agent and the hub set for the bay (VbusOnSuspend, AirplaneModeSupport,
//                      AirplaneModeName, NotifyUserEnable)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brimeto.Empower.Common
{
    internal static class Bays
    {
        private static string Folder => Environment.GetEnvironmentVariable("EMPOWER_BAYS") ?? ".";

        internal static string PathOf(uint bay, string extension) => Path.Combine(Folder, "bay" + bay + "." + extension);

        internal static uint? FindByToken(int token)
        {
            if (!Directory.Exists(Folder))
                return null;
            foreach (string file in Directory.GetFiles(Folder, "bay*.txt"))
            {
                var module = Read(file);
                if (module != null && module.TryGetValue("Token", out var value) && value == token.ToString()
                    && uint.TryParse(Path.GetFileNameWithoutExtension(file).Substring(3), out var bay))
                    return bay;
            }
            return null;
        }

        internal static IEnumerable<uint> All() =>
            Directory.Exists(Folder)
                ? Directory.GetFiles(Folder, "bay*.*")
                    .Select(f => Path.GetFileName(f).Split('.')[0].Substring(3))
                    .Where(n => uint.TryParse(n, out _)).Select(uint.Parse).Distinct()
                : Enumerable.Empty<uint>();

        /// <summary>The file's pairs, or null when it does not exist.</summary>
        internal static Dictionary<string, string> Read(string file)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (!File.Exists(file))
                        return null;
                    return File.ReadAllLines(file).Where(l => l.Contains("="))
                        .GroupBy(l => l.Substring(0, l.IndexOf('=')))
                        .ToDictionary(g => g.Key, g => g.Last().Substring(g.Key.Length + 1));
                }
                catch (IOException) when (attempt < 10)
                {
                    Thread.Sleep(20);
                }
            }
        }

        internal static void Write(string file, IDictionary<string, string> pairs)
        {
            string temp = file + "." + Guid.NewGuid().ToString("N");
            File.WriteAllLines(temp, pairs.Select(p => p.Key + "=" + p.Value));
            if (File.Exists(file))
                File.Replace(temp, file, null);
            else
                File.Move(temp, file);
        }

        internal static void Record(uint bay, string name, string value)
        {
            lock (typeof(Bays))
            {
                var records = Read(PathOf(bay, "records")) ?? new Dictionary<string, string>();
                records[name] = value;
                Write(PathOf(bay, "records"), records);
            }
        }

        internal static ModuleStatus Status(uint bay)
        {
            var module = Read(PathOf(bay, "txt"));
            if (module == null)
                return new ModuleStatus(ModuleStatus.DetailedState.none, new List<IModuleUsbDetails>());
            module.TryGetValue("Model", out var model);
            module.TryGetValue("SerialNumber", out var serial);
            return new ModuleStatus(
                File.Exists(PathOf(bay, "claim")) ? ModuleStatus.DetailedState.Claimed : ModuleStatus.DetailedState.Attached,
                new List<IModuleUsbDetails> { new ModuleUsbDetails { Model = model, SerialNumber = serial } });
        }
    }

    public interface IModuleUsbDetails
    {
        string Model { get; }
        string SerialNumber { get; }
    }

    internal class ModuleUsbDetails : IModuleUsbDetails
    {
        public string Model { get; set; }
        public string SerialNumber { get; set; }
    }

    public interface IModuleStatus
    {
        List<IModuleUsbDetails> UsbDetails { get; }
        ModuleStatus.DetailedState DetailedState { get; }
    }

    public class ModuleStatus : IModuleStatus
    {
        public enum DetailedState
        {
            none,
            Attached,
            Claimed,
        }

        private readonly DetailedState _state;

        internal ModuleStatus(DetailedState state, List<IModuleUsbDetails> usbDetails)
        {
            _state = state;
            UsbDetails = usbDetails;
        }

        public List<IModuleUsbDetails> UsbDetails { get; }

        DetailedState IModuleStatus.DetailedState => _state;
    }
}
