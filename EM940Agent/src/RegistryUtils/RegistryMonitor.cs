using System;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace RegistryUtils
{
  /// <summary>
  /// Raises RegChanged when the watched key changes: its values and, as the filter says, its
  /// subkeys. The key is opened afresh for every look, so changes made by other processes are
  /// seen as well; the first look is taken at Start.
  /// </summary>
  public class RegistryMonitor : IDisposable
  {
    private const int PollIntervalMs = 250;

    private readonly RegistryHive _hive;
    private readonly string _subKey;
    private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
    private Thread _thread;

    public event EventHandler RegChanged;

    public RegChangeNotifyFilter RegChangeNotifyFilter { get; set; } =
      RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Attribute | RegChangeNotifyFilter.Value | RegChangeNotifyFilter.Security;

    public RegistryMonitor(RegistryHive hive, string subKey)
    {
      _hive = hive;
      _subKey = subKey;
    }

    public void Start()
    {
      if (_thread != null)
        return;
      _stopEvent.Reset();
      string first = Snapshot();
      _thread = new Thread(() => MonitorThread(first)) { IsBackground = true, Name = "RegistryMonitor " + _subKey };
      _thread.Start();
    }

    public void Stop()
    {
      Thread thread = _thread;
      _thread = null;
      _stopEvent.Set();
      if (thread != null && thread != Thread.CurrentThread)
        thread.Join();
    }

    public void Dispose()
    {
      Stop();
      _stopEvent.Dispose();
    }

    private void MonitorThread(string last)
    {
      while (!_stopEvent.WaitOne(PollIntervalMs))
      {
        string now = Snapshot();
        if (now != last)
        {
          last = now;
          RegChanged?.Invoke(this, EventArgs.Empty);
        }
      }
    }

    /// <summary>The watched parts of the key as text; null while the key does not exist.</summary>
    private string Snapshot()
    {
      using (RegistryKey root = RegistryKey.OpenBaseKey(_hive, RegistryView.Default))
      using (RegistryKey key = root.OpenSubKey(_subKey, false))
      {
        if (key == null)
          return null;
        var text = new StringBuilder();
        if ((RegChangeNotifyFilter & RegChangeNotifyFilter.Value) != 0)
        {
          foreach (string name in key.GetValueNames())
          {
            object value = key.GetValue(name);
            text.Append(name).Append('=').Append(value is byte[] bytes ? BitConverter.ToString(bytes) : value).Append('\n');
          }
        }
        if ((RegChangeNotifyFilter & RegChangeNotifyFilter.Key) != 0)
        {
          foreach (string name in key.GetSubKeyNames())
            text.Append(name).Append('\\').Append('\n');
        }
        return text.ToString();
      }
    }
  }
}
