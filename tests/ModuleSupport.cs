/*
 * Test helpers that set up what the programs under test read from the environment and undo it
 * afterwards. Wait.Until is the polling loop the other helpers and the tests use. BayFolder writes
 * one bay's key=value file into a temp folder and points EMPOWER_BAYS at it. Its static
 * constructor moves %ProgramData% for the whole process. Radio links a pty to RadioSim.exe through
 * socat. MachineKey and MachineFolder remove only what the test itself created. AgentRun clears an
 * agent type's static fields and runs its Main on a background thread. Printed gathers what
 * HubHost writes into lines that WaitFor polls, and HubRun creates a provider for a bay and sends
 * "destroy" when disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Tests
{
    public static class Wait
    {
        /// <summary>
        /// The condition is checked before any sleep, so one that is already true returns at once.
        /// After that it is re-checked every 100 ms. False is returned only after a failed check
        /// once more than timeoutMs has passed. With timeoutMs 250, checks fail at about 0, 100,
        /// 200 and 300 ms, and the call returns false after the one at 300.
        /// </summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>The Module Manager stand-in's bay folder, with one module bay.</summary>
    public sealed class BayFolder : IDisposable
    {
        public readonly TempFolder Folder = new TempFolder();
        public readonly uint Bay;

        /// <summary>The programs' %ProgramData% for this test run (logging is set up once a process), removed at its end.</summary>
        public static readonly string ProgramData = Path.Combine(Path.GetTempPath(), "ProgramData" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs once, before the first BayFolder is used, so every program started in this process
        /// logs under the same temp ProgramData. The cleanup is hooked to both DomainUnload and
        /// ProcessExit. log4net is shut down first so it lets go of its files before the delete. A
        /// second run finds the folder gone, and that DirectoryNotFoundException is an IOException,
        /// so it is swallowed.
        /// </summary>
        static BayFolder()
        {
            Environment.SetEnvironmentVariable("ProgramData", ProgramData);
            EventHandler remove = (s, e) => { log4net.LogManager.Shutdown(); try { Directory.Delete(ProgramData, true); } catch (IOException) { } };
            AppDomain.CurrentDomain.DomainUnload += remove;
            AppDomain.CurrentDomain.ProcessExit += remove;
        }

        /// <summary>
        /// EMPOWER_BAYS is process-wide, so a later BayFolder replaces an earlier one's folder. The
        /// file is named after the bay: bay 2 writes bay2.txt with the Token, VID, PID,
        /// SerialNumber and Model lines, separated by '\n'.
        /// </summary>
        public BayFolder(uint bay, string vid, string pid, string serial, string model, int token = 4660)
        {
            Bay = bay;
            Environment.SetEnvironmentVariable("EMPOWER_BAYS", Folder.Path);
            System.IO.File.WriteAllText(File("txt"), $"Token={token}\nVID={vid}\nPID={pid}\nSerialNumber={serial}\nModel={model}\n");
        }

        public string File(string extension) => Folder.File($"bay{Bay}.{extension}");

        /// <summary>
        /// Lines without '=' are skipped. The key is the text before the first '=' and the value is
        /// the rest, so "A=b=c" gives A → "b=c". A missing file raises FileNotFoundException, an
        /// IOException, and yields an empty dictionary.
        /// </summary>
        public Dictionary<string, string> Read(string extension)
        {
            try
            {
                return System.IO.File.ReadAllLines(File(extension)).Where(l => l.Contains("="))
                    .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
            }
            catch (IOException)
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Null covers both a missing file and a missing name.
        /// </summary>
        public string Value(string extension, string name) => Read(extension).TryGetValue(name, out var v) ? v : null;

        /// <summary>
        /// The variable is cleared before the folder goes, so nothing started afterwards is pointed
        /// at a deleted path.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("EMPOWER_BAYS", null);
            Folder.Dispose();
        }
    }

    /// <summary>The radio stand-in behind a socat pty.</summary>
    public sealed class Radio : IDisposable
    {
        private readonly Process _socat;
        public readonly string Port;
        public readonly string StateFile;

        /// <summary>
        /// socat creates Port as a link to its pty and runs RadioSim under mono on the other side,
        /// passing the state file path. The state is written before socat starts. The wait allows
        /// up to 5 s for the link, and its result is not checked, so the constructor returns
        /// whether or not the link appeared.
        /// </summary>
        public Radio(string folder, string state)
        {
            Port = Path.Combine(folder, "radio");
            StateFile = Path.Combine(folder, "radio.txt");
            File.WriteAllText(StateFile, state);
            string sim = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RadioSim.exe");
            _socat = Process.Start(new ProcessStartInfo("socat", $"PTY,link={Port},raw,echo=0 \"EXEC:mono {sim} {StateFile}\"") { UseShellExecute = false });
            Wait.Until(() => File.Exists(Port), 5000);
        }

        /// <summary>
        /// Kill is skipped if socat already ended. WaitForExit then makes sure the process is gone
        /// when Dispose returns.
        /// </summary>
        public void Dispose()
        {
            if (!_socat.HasExited)
                _socat.Kill();
            _socat.WaitForExit();
        }
    }

    /// <summary>A registry key the test creates under HKLM; the first of its keys that did not exist is removed afterwards.</summary>
    public sealed class MachineKey : IDisposable
    {
        private readonly string _remove;
        public readonly string Path;

        /// <summary>
        /// Checks each prefix of the path from the shortest up. For "Software\A\B" it tries
        /// "Software", "Software\A" and "Software\A\B", and stops at the first that cannot be
        /// opened, which becomes _remove. If every level already exists, _remove stays null and
        /// Dispose deletes nothing. Trailing backslashes are trimmed so no empty last part is
        /// produced. CreateSubKey then makes all missing levels.
        /// </summary>
        public MachineKey(string path)
        {
            Path = path;
            string[] parts = path.TrimEnd('\\').Split('\\');
            for (int i = 1; i <= parts.Length && _remove == null; i++)
            {
                string part = string.Join("\\", parts.Take(i));
                using (var key = Registry.LocalMachine.OpenSubKey(part))
                    _remove = key == null ? part : null;
            }
            Registry.LocalMachine.CreateSubKey(path).Close();
        }

        /// <summary>
        /// The key is opened writable, and values default to REG_SZ unless a kind is given.
        /// </summary>
        public void Set(string name, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(Path, true))
                key.SetValue(name, value, kind);
        }

        /// <summary>
        /// Returns null both when the key is missing and when the value is absent.
        /// </summary>
        public object Get(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(Path))
                return key?.GetValue(name);
        }

        /// <summary>
        /// Deleting the first created level removes everything the constructor added below it.
        /// Passing false means a tree that is already gone does not throw.
        /// </summary>
        public void Dispose()
        {
            if (_remove != null)
                Registry.LocalMachine.DeleteSubKeyTree(_remove, false);
        }
    }

    /// <summary>An agent program's Main running on its own thread, as the Module Manager starts it.</summary>
    public sealed class AgentRun
    {
        private readonly Thread _thread;

        /// <summary>
        /// Each static non-public field of the type is set to null, so the agent state is rebuilt
        /// as it would be in a new process. The thread is a background one, so a Main that never
        /// returns does not keep the test process alive.
        /// </summary>
        public AgentRun(string assembly, string type, params string[] args)
        {
            SerialEvents.SerialPortEvents.Enable();
            // Each start is a new process: the program's agent instance is made afresh.
            foreach (FieldInfo field in Assembly.Load(assembly).GetType(type, true).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                field.SetValue(null, null);
            _thread = new Thread(() => Programs.RunMain(assembly, type, args)) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// True only if Main's thread ended within the timeout.
        /// </summary>
        public bool Ended(int timeoutMs = 10000) => _thread.Join(timeoutMs);
    }
}

namespace Tests
{
    /// <summary>What HubHost prints, line by line, for the test to wait on.</summary>
    public sealed class Printed : TextWriter
    {
        private readonly List<string> _lines = new List<string>();
        private readonly StringBuilder _line = new StringBuilder();

        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// Write(char) is the only override. TextWriter's other Write and WriteLine overloads end
        /// up calling it one character at a time. '\n' closes a line, and a trailing '\r' is
        /// trimmed so "\r\n" and "\n" give the same lines. Text after the last '\n' is not yet in
        /// Lines. The lock keeps appends and Lines snapshots consistent across threads.
        /// </summary>
        public override void Write(char value)
        {
            lock (_lines)
            {
                if (value == '\n')
                {
                    _lines.Add(_line.ToString().TrimEnd('\r'));
                    _line.Clear();
                }
                else
                {
                    _line.Append(value);
                }
            }
        }

        public string[] Lines
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        public int Count(string start) => Lines.Count(l => l.StartsWith(start));

        /// <summary>
        /// Returns the first line that starts with start, or null once the timeout passes. found is
        /// set inside the polled condition.
        /// </summary>
        public string WaitFor(string start, int timeoutMs = 15000)
        {
            string found = null;
            Wait.Until(() => (found = Lines.FirstOrDefault(l => l.StartsWith(start))) != null, timeoutMs);
            return found;
        }
    }

    /// <summary>A content provider as HubHost creates it for a bay, destroyed at the end.</summary>
    public sealed class HubRun : IDisposable
    {
        public readonly Printed Printed = new Printed();
        public readonly HubHost.Hub Hub;

        /// <summary>
        /// The provider's assembly is loaded from the test's base directory as a .dll, and its
        /// output goes to Printed. OnCreate(bay) matches how HubHost creates a provider for a bay.
        /// </summary>
        public HubRun(string assembly, string type, uint bay)
        {
            Hub = new HubHost.Hub(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assembly + ".dll"), type, Printed);
            Hub.Provider.OnCreate(bay);
        }

        public void Dispose() => Hub.Command("destroy");
    }

    /// <summary>Removes a folder the programs create outside the test's own folders, unless it was there before.</summary>
    public sealed class MachineFolder : IDisposable
    {
        private readonly string _path;
        private readonly bool _existed;

        /// <summary>
        /// Whether the folder existed is recorded now. Dispose deletes it recursively only when it
        /// was absent at this point and present afterwards.
        /// </summary>
        public MachineFolder(string path)
        {
            _path = path;
            _existed = Directory.Exists(path);
        }

        public void Dispose()
        {
            if (!_existed && Directory.Exists(_path))
                Directory.Delete(_path, true);
        }
    }
}
