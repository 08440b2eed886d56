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
