// Stand-in for the serial radios of the modules (Cirronet for EM120, Mikimoto for EM940), run behind
// a socat pty:  socat PTY,link=/tmp/radio,raw,echo=0 EXEC:"mono RadioSim.exe /tmp/radio.txt"
// The state file ("Name=value" lines) says which radio it is and what it holds:
//   Radio=Mikimoto | Cirronet      Version=V1.4.2      Model=MICMSD900      Boot=0 | 1 (boot mode)
// Mikimoto: "+++" enters command mode (answer "OK", in boot mode "BOOT"), "---" leaves it; in command
// mode "SL%V?" answers the version, "SL%M?" the model, "SL%U<size>" takes an image of <size> bytes
// whose first line is "VERSION=<version>": the radio then runs that version (answer "OK", else "ERR").
// Cirronet: "VER\r" answers "EVT-CD <version>\r\n"; in boot mode the first answer is "BOOT\r\n".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

class Program
{
    static string _stateFile;
    static Dictionary<string, string> _state;
    static Stream _input;
    static Stream _output;

    static void Main(string[] args)
    {
        _stateFile = args[0];
        _state = File.ReadAllLines(_stateFile).Where(l => l.Contains("="))
            .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
        _input = Console.OpenStandardInput();
        _output = Console.OpenStandardOutput();

        bool cirronet = Get("Radio") == "Cirronet";
        bool commandMode = false;
        int plus = 0, minus = 0, b;
        var line = new StringBuilder();
        while ((b = _input.ReadByte()) >= 0)
        {
            char c = (char)b;
            if (cirronet)
            {
                if (c != '\r')
                {
                    line.Append(c);
                    continue;
                }
                if (line.ToString().Trim() == "VER")
                {
                    if (Boot)
                    {
                        _state["Boot"] = "0";   // the version query starts the application
                        Reply("BOOT\r\n");
                    }
                    else
                    {
                        Reply("EVT-CD " + Get("Version") + "\r\n");
                    }
                }
                line.Clear();
                continue;
            }

            plus = c == '+' ? plus + 1 : 0;
            minus = c == '-' ? minus + 1 : 0;
            if (plus == 3)
            {
                plus = 0;
                commandMode = true;
                Reply(Boot ? "BOOT\r\n" : "OK\r\n");
            }
            else if (minus == 3)
            {
                minus = 0;
                commandMode = false;
            }
            else if (c == '\r' || c == '\n')
            {
                if (commandMode && line.Length > 0)
                    Command(line.ToString());
                line.Clear();
            }
            else if (c != '+' && c != '-')
            {
                line.Append(c);
            }
        }
    }

    static bool Boot => Get("Boot") == "1";

    static string Get(string name) => _state.TryGetValue(name, out var value) ? value : "";

    static void Reply(string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        _output.Write(bytes, 0, bytes.Length);
        _output.Flush();
    }

    static void Command(string command)
    {
        if (command.StartsWith("SL%U") && int.TryParse(command.Substring(4), out int size))
        {
            var image = new byte[size];
            int read = 0, n;
            while (read < size && (n = _input.Read(image, read, size - read)) > 0)
                read += n;
            string header = Encoding.ASCII.GetString(image).Split('\n')[0].Trim();
            if (read == size && header.StartsWith("VERSION=") && header.Length > 8)
            {
                _state["Version"] = header.Substring(8);
                _state["Boot"] = "0";
                File.WriteAllLines(_stateFile, _state.Select(p => p.Key + "=" + p.Value));
                Reply("OK\r\n");
            }
            else
            {
                Reply("ERR\r\n");
            }
        }
        else if (Boot)
        {
            Reply("BOOT\r\n");
        }
        else if (command == "SL%V?")
        {
            Reply(Get("Version"));
        }
        else if (command == "SL%M?")
        {
            Reply(Get("Model"));
        }
    }
}
