// Stand-in for the Module Manager service, agent side: the agent's token picks its bay (see Bays.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Brimeto.Empower.Common;

namespace Brimeto.Empower.Agent
{
    public enum ModErrorCode
    {
        MOD_OK = 0,
        Success = MOD_OK,
        MOD_ERROR = 1,
        RejectForUnknownReason = MOD_ERROR,
    }

    public class ModuleBayStateChangingEventArgs : EventArgs
    {
        public ModuleStatus.DetailedState CurrentState { get; set; }
        public ModuleStatus.DetailedState PendingState { get; set; }
    }

    public class ModuleBayStateChangedEventArgs : EventArgs
    {
        public ModuleStatus.DetailedState PreviousState { get; set; }
        public ModuleStatus.DetailedState CurrentState { get; set; }
    }

    public class AgentAdapter : IDisposable
    {
        private readonly uint? _bay;
        private bool _claimed;
        private Timer _watch;

        public event EventHandler<EventArgs> ModuleDetached;
        public event EventHandler<EventArgs> PoweredOn;
        public event EventHandler<EventArgs> PoweringOff;
        public event EventHandler<ModuleBayStateChangingEventArgs> StateChanging;
        public event EventHandler<ModuleBayStateChangedEventArgs> StateChanged;

        public AgentAdapter(int token)
        {
            _bay = Bays.FindByToken(token);
        }

        /// <summary>Claims the bay when the module document names the VID and PID of its module and no agent holds it.</summary>
        public ModErrorCode ClaimModule(string moduleDocument)
        {
            if (_bay == null || _claimed || File.Exists(Bays.PathOf(_bay.Value, "claim")))
                return ModErrorCode.MOD_ERROR;
            var module = Bays.Read(Bays.PathOf(_bay.Value, "txt"));
            var document = XDocument.Parse(moduleDocument);
            if (module == null || !SameId(document, "VID", module) || !SameId(document, "PID", module))
                return ModErrorCode.MOD_ERROR;

            StateChanging?.Invoke(this, new ModuleBayStateChangingEventArgs { CurrentState = ModuleStatus.DetailedState.Attached, PendingState = ModuleStatus.DetailedState.Claimed });
            File.WriteAllText(Bays.PathOf(_bay.Value, "claim"), "Token=" + module["Token"]);
            _claimed = true;
            StateChanged?.Invoke(this, new ModuleBayStateChangedEventArgs { PreviousState = ModuleStatus.DetailedState.Attached, CurrentState = ModuleStatus.DetailedState.Claimed });
            _watch = new Timer(_ => WatchBay(), null, 200, 200);
            return ModErrorCode.MOD_OK;
        }

        private static bool SameId(XDocument document, string name, Dictionary<string, string> module)
        {
            string wanted = document.Descendants(name).Select(e => e.Value.Trim()).FirstOrDefault();
            return wanted != null && module.TryGetValue(name, out var actual)
                && int.TryParse(wanted, NumberStyles.HexNumber, null, out var a)
                && int.TryParse(actual, NumberStyles.HexNumber, null, out var b) && a == b;
        }

        private void WatchBay()
        {
            if (_claimed && !File.Exists(Bays.PathOf(_bay.Value, "txt")))
            {
                _watch?.Dispose();
                _watch = null;
                ModuleDetached?.Invoke(this, EventArgs.Empty);
            }
        }

        public void SetProperties(Dictionary<string, string> properties)
        {
            if (_claimed)
                Bays.Write(Bays.PathOf(_bay.Value, "properties"), properties);
        }

        public void ClearProperties()
        {
            if (_claimed)
                File.Delete(Bays.PathOf(_bay.Value, "properties"));
        }

        public void SetAirplaneModeSupport(bool supported, string name)
        {
            if (_claimed)
            {
                Bays.Record(_bay.Value, "AirplaneModeSupport", supported.ToString());
                Bays.Record(_bay.Value, "AirplaneModeName", name);
            }
        }

        public void SetVbusOnSuspend(bool enable)
        {
            if (_claimed)
                Bays.Record(_bay.Value, "VbusOnSuspend", enable.ToString());
        }

        public bool GetModuleStatus(out IModuleStatus status)
        {
            status = _bay == null ? null : Bays.Status(_bay.Value);
            return status != null;
        }

        public void Release()
        {
            if (_claimed)
            {
                File.Delete(Bays.PathOf(_bay.Value, "claim"));
                _claimed = false;
            }
        }

        public void Dispose()
        {
            _watch?.Dispose();
            _watch = null;
        }
    }
}
