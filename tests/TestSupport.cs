using System;
using System.IO;
using System.Reflection;
using Xunit;

// The programs read the current folder, environment variables and the registry: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh folder that is the current folder while the test runs, removed afterwards.</summary>
    public sealed class TempFolder : IDisposable
    {
        private readonly string _previous = Environment.CurrentDirectory;
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
            Environment.CurrentDirectory = Path;
        }

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose()
        {
            Environment.CurrentDirectory = _previous;
            Directory.Delete(Path, true);
        }
    }

    public static class Programs
    {
        public static string Data(string name) =>
            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Programs).Assembly.Location), "data", name);

        /// <summary>Runs a program's own static Main as its start command does, returning what it printed.</summary>
        public static string RunMain(string assembly, string type, params string[] args)
        {
            MethodInfo main = Assembly.Load(assembly).GetType(type, true)
                .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}

namespace Tests
{
    /// <summary>A HaLow device file (the module stand-in's state) and .bin images in a temp folder.</summary>
    public sealed class HaLowDevice : IDisposable
    {
        public readonly TempFolder Folder = new TempFolder();
        public string DeviceFile => Folder.File("halow.txt");

        public HaLowDevice(string firmwareVersion, string otp1)
        {
            File.WriteAllText(DeviceFile, $"FirmwareVersion={firmwareVersion}\nMAC=02:00:00:12:34:56\nOTP1={otp1}\n");
            Environment.SetEnvironmentVariable("HALOW_DEVICE", DeviceFile);
        }

        /// <summary>A .bin: the header's JSON, NUL padding to 2048 bytes, then the image.</summary>
        public string Image(string name, string headerJson, int size = 4096)
        {
            var bytes = new byte[size];
            var json = System.Text.Encoding.UTF8.GetBytes(headerJson);
            Array.Copy(json, bytes, Math.Min(json.Length, size));
            File.WriteAllBytes(Folder.File(name), bytes);
            return Folder.File(name);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HALOW_DEVICE", null);
            Folder.Dispose();
        }
    }
}
