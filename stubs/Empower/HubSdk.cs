// Stand-in for the hub SDK: what the hub and its content providers exchange.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Brimeto.Empower.Hub.SDK
{
    public enum NotificationCategory
    {
        Info,
        Warning,
        Error,
    }

    [Flags]
    public enum ModuleFirmwareUpdateFlagsType
    {
        None = 0,
        ModuleFirmwareUpdateSupported = 1,
        AllowRepeatedInstall = 2,
    }

    public class CustomData
    {
        public enum CustomDataType
        {
            Default,
            Info,
        }

        public CustomData(CustomDataType type, string name, string value)
        {
            Type = type;
            Name = name;
            Value = value;
        }

        public CustomDataType Type { get; }
        public string Name { get; }
        public string Value { get; }
    }

    public class DefaultShortcut
    {
        public DefaultShortcut(string name, string path, string arguments, Icon icon)
        {
            Name = name;
            Path = path;
            Arguments = arguments;
            Icon = icon;
        }

        public string Name { get; }
        public string Path { get; }
        public string Arguments { get; }
        public Icon Icon { get; }
    }

    /// <summary>What the hub calls on the content provider it creates for one module bay.</summary>
    public interface IEmpowerContentProvider : IDisposable
    {
        event Action UnrecoverableErrorOccurred;
        event Action<NotificationCategory, string> NotifyUser;
        event Action ModuleFirmwareUpdateCheckStarted;
        event Action<string> ModuleFirmwareUpdateCheckCompleted;
        event Action ModuleFirmwareUpdateCheckFailed;
        event Action ModuleFirmwareDownloadVersionUnavailable;
        event Action ModuleFirmwareDownloadStarted;
        event Action<int> ModuleFirmwareDownloadProgress;
        event Action<string> ModuleFirmwareDownloadCompleted;
        event Action ModuleFirmwareDownloadFailed;
        event Action ModuleFirmwareDownloadCancelled;
        event Action<string> NewModuleFirmwareAvailable;
        event Action ModuleFirmwareInstallStarted;
        event Action<int, string> ModuleFirmwareInstallProgress;
        event Action ModuleFirmwareInstallCompleted;
        event Action ModuleFirmwareInstallFailed;
        event Action ModuleFirmwareInstallCancelled;
        event Action BasicDataChanged;
        event Action<IReadOnlyCollection<CustomData>> CustomDataChanged;

        string Manufacturer { get; }
        string ProductName { get; }
        string ModuleFirmwareVersion { get; }
        string ModuleSerialNumber { get; }
        ModuleFirmwareUpdateFlagsType ModuleFirmwareUpdateFlags { get; }
        Image ProductImage { get; }
        uint ModuleVendorID { get; }
        uint ModuleProductID { get; }
        IReadOnlyCollection<DefaultShortcut> DefaultShortcuts { get; }

        void OnCreate(uint moduleBayIndex);
        void OnDestroy();
        void StartModuleFirmwareUpdateCheck();
        void StartModuleFirmwareDownload(string vi);
        void CancelModuleFirmwareDownload();
        void StartModuleFirmwareInstall(string vi);
        void CancelModuleFirmwareInstall();
    }
}
