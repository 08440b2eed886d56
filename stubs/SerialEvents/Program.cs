// Stand-in for what Mono's SerialPort lacks: it never raises DataReceived, which the framework raises
// on Windows when bytes arrive. Enable() makes every port opened afterwards raise it (SerialData.Chars)
// while bytes wait to be read. As a launcher it enables that and runs a program in this process:
//   mono SerialEvents.exe Program.exe [arguments...]
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using HarmonyLib;

namespace SerialEvents
{
    public static class SerialPortEvents
    {
        private static readonly MethodInfo OnDataReceived = typeof(SerialPort).GetMethod(
            "OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
        private static readonly ConstructorInfo CharsArgs = typeof(SerialDataReceivedEventArgs).GetConstructor(
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(SerialData) }, null);
        private static bool _enabled;

        public static void Enable()
        {
            lock (typeof(SerialPortEvents))
            {
                if (_enabled)
                    return;
                new Harmony("SerialEvents").Patch(typeof(SerialPort).GetMethod("Open"),
                    postfix: new HarmonyMethod(typeof(SerialPortEvents).GetMethod(nameof(Opened), BindingFlags.Static | BindingFlags.NonPublic)));
                _enabled = true;
            }
        }

        private static void Opened(SerialPort __instance)
        {
            var port = __instance;
            new Thread(() =>
            {
                try
                {
                    while (port.IsOpen)
                    {
                        if (port.BytesToRead > 0)
                            OnDataReceived.Invoke(port, new[] { CharsArgs.Invoke(new object[] { SerialData.Chars }) });
                        Thread.Sleep(10);
                    }
                }
                catch (Exception)
                {
                    // the port was closed under us
                }
            }) { IsBackground = true, Name = "DataReceived " + port.PortName }.Start();
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("SerialEvents <program.exe> [arguments...]");
                return 1;
            }
            SerialPortEvents.Enable();
            MethodInfo main = Assembly.LoadFrom(args[0]).EntryPoint;
            string[] rest = new string[args.Length - 1];
            Array.Copy(args, 1, rest, 0, rest.Length);
            object result = main.Invoke(null, main.GetParameters().Length == 0 ? null : new object[] { rest });
            return result is int code ? code : 0;
        }
    }
}
