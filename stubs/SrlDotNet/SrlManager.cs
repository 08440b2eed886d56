// Stand-in for the radio firmware library (SrlDotNet): it talks to the Mikimoto radio on its serial
// port as the radio's command set allows ("+++" command mode, "SL%V?" version, "SL%M?" model,
// "SL%U<size>" image upload, "---"), and carries the firmware images in Firmware/<model>.fw beside
// this assembly, whose first line is "VERSION=<version>". A radio that answers "BOOT" is in boot mode.
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace SrlDotNet
{
    public static class SrlDefines
    {
        public enum RadioModelMikimoto
        {
            NONE,
            MICMSD900,
            MICMDL400,
        }
    }

    public enum SrlFirmwareUpdateStatus
    {
        Started,
        InProgress,
        Completed,
        Failed,
    }

    public class SrlFirmwareUpdateProgressEventArgs : EventArgs
    {
        public SrlFirmwareUpdateStatus Status { get; set; }
        public int PercentComplete { get; set; }
    }

    public class SrlManager
    {
        private const int ChunkSize = 64;

        private readonly string _portName;
        private SerialPort _port;
        private SrlDefines.RadioModelMikimoto _model;
        private string _version;

        public event EventHandler<SrlFirmwareUpdateProgressEventArgs> FirmwareUpdateProgressEvent;

        /// <summary>Set by Init when the radio is in boot mode: it answers, but runs no firmware.</summary>
        public bool Recoverable { get; private set; }

        public SrlManager(byte bay, string port)
        {
            _portName = port;
        }

        /// <summary>Opens the port and reads the radio's version and, unless given, its model; true when the radio answers.</summary>
        public bool Init(SrlDefines.RadioModelMikimoto model)
        {
            _model = model;
            try
            {
                _port = new SerialPort(_portName, 115200, Parity.None, 8, StopBits.One) { Handshake = Handshake.None };
                _port.Open();
                string answer = EnterCommandMode();
                if (answer.Contains("BOOT"))
                {
                    Recoverable = true;
                    return true;
                }
                if (!answer.Contains("OK"))
                    return false;
                _version = Exchange("SL%V?\r\n", 300);
                if (_model == SrlDefines.RadioModelMikimoto.NONE)
                    Enum.TryParse(Exchange("SL%M?\r\n", 300), out _model);
                _port.Write("---");
                return _version.Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string GetCurrentRadioFirmwareVersion() => _version;

        /// <summary>The version of the image carried for the model (NONE: the model Init found); empty when none is carried.</summary>
        public string GetFirmwareUpgradeVersion(SrlDefines.RadioModelMikimoto model)
        {
            string image = ImageFile(model == SrlDefines.RadioModelMikimoto.NONE ? _model : model);
            if (!File.Exists(image))
                return "";
            string header = File.ReadAllLines(image)[0];
            return header.StartsWith("VERSION=") ? header.Substring(8).Trim() : "";
        }

        /// <summary>Writes the carried image to the radio, reporting progress; true when the radio takes it.</summary>
        public bool UpgradeFw(bool force)
        {
            bool done = false;
            try
            {
                byte[] image = File.ReadAllBytes(ImageFile(_model));
                Progress(SrlFirmwareUpdateStatus.Started, 0);
                string answer = EnterCommandMode();
                if (answer.Contains("OK") || answer.Contains("BOOT"))
                {
                    _port.Write("SL%U" + image.Length + "\r");
                    for (int sent = 0; sent < image.Length; sent += ChunkSize)
                    {
                        _port.Write(image, sent, Math.Min(ChunkSize, image.Length - sent));
                        Progress(SrlFirmwareUpdateStatus.InProgress, Math.Min(sent + ChunkSize, image.Length) * 100 / image.Length);
                    }
                    done = Read(3000, "OK", "ERR").Contains("OK");
                    if (done)
                    {
                        Recoverable = false;
                        _version = Exchange("SL%V?\r\n", 300);
                    }
                    _port.Write("---");
                }
            }
            catch (Exception)
            {
                done = false;
            }
            Progress(done ? SrlFirmwareUpdateStatus.Completed : SrlFirmwareUpdateStatus.Failed, done ? 100 : 0);
            return done;
        }

        public void Deinit()
        {
            if (_port != null && _port.IsOpen)
                _port.Close();
            _port = null;
        }

        private static string ImageFile(SrlDefines.RadioModelMikimoto model) =>
            Path.Combine(Path.GetDirectoryName(typeof(SrlManager).Assembly.Location), "Firmware", model + ".fw");

        private string EnterCommandMode()
        {
            _port.DiscardInBuffer();
            for (int i = 0; i < 3; i++)
            {
                _port.Write("+");
                Thread.Sleep(10);
            }
            return Read(1000, "OK", "BOOT");
        }

        private string Exchange(string command, int waitMs)
        {
            _port.DiscardInBuffer();
            _port.Write(command);
            Thread.Sleep(waitMs);
            return Waiting();
        }

        /// <summary>What the radio sends until one of the answers arrives or the time is up.</summary>
        private string Read(int timeoutMs, params string[] answers)
        {
            string text = "";
            for (int waited = 0; waited < timeoutMs; waited += 20)
            {
                text += Waiting();
                foreach (string answer in answers)
                {
                    if (text.Contains(answer))
                        return text;
                }
                Thread.Sleep(20);
            }
            return text;
        }

        /// <summary>What has arrived; Mono's ReadExisting blocks while nothing has.</summary>
        private string Waiting() => _port.BytesToRead > 0 ? _port.ReadExisting() : "";

        private void Progress(SrlFirmwareUpdateStatus status, int percent)
        {
            FirmwareUpdateProgressEvent?.Invoke(this, new SrlFirmwareUpdateProgressEventArgs { Status = status, PercentComplete = percent });
        }
    }
}
