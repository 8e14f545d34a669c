// Stand-in for the test-executive host's device model (IDEA.Hardware.Devices, IDEA.Hardware.Services,
// IDEA.CommonModels): the device base, the device service base and their event arguments. The host
// program itself is not rebuilt; these are the members the plug-in calls, doing their plain work.
using System.Collections.ObjectModel;
using IDEA.CommonModels;
using IDEA.Hardware.Devices;

namespace IDEA.CommonModels
{
    public enum HardwareDeviceType
    {
        Yokogawa,
        yokogawaTM
    }
}

namespace IDEA.Hardware.Devices
{
    public abstract class Device
    {
        public string Name { get; set; } = string.Empty;
        public bool IsConnected { get; protected set; }
        public abstract HardwareDeviceType DeviceType { get; }
    }

    public class DeviceConnectionEventArgs(string ip, int port) : EventArgs
    {
        public string IP { get; } = ip;
        public int Port { get; } = port;
    }

    public class DeviceErrorEventArgs(string message, Exception exception) : EventArgs
    {
        public string Message { get; } = message;
        public Exception Exception { get; } = exception;
    }
}

namespace IDEA.Hardware.Services
{
    /// <summary>
    /// Opens one device for each descriptor the host hands it, in order, and kills them again.
    /// </summary>
    public abstract class DeviceService<TDevice, TDescriptor> where TDevice : Device
    {
        public List<TDescriptor> Descriptors { get; } = [];
        public ObservableCollection<TDevice> DevCollection { get; } = [];
        public int DevCount => DevCollection.Count;

        public abstract HardwareDeviceType DeviceType { get; }
        public abstract event EventHandler? OnDeviceConnected;
        public abstract event EventHandler? OnDeviceDisconnected;
        public abstract event EventHandler? OnDeviceOpenError;
        public abstract event EventHandler? OnDeviceCloseError;

        public abstract void OnOpeningAllDevices();
        public abstract void OnAllDevicesOpened();
        protected abstract TDevice OpenDevice(TDescriptor descriptor);
        public abstract void OnKillingAllDevices();
        public abstract void OnAllDevicesKilled();
        protected abstract void KillDevice(TDevice device);

        public void OpenAllDevices()
        {
            OnOpeningAllDevices();
            foreach (var descriptor in Descriptors)
                DevCollection.Add(OpenDevice(descriptor));
            OnAllDevicesOpened();
        }

        public void KillDevices()
        {
            OnKillingAllDevices();
            foreach (var device in DevCollection)
                KillDevice(device);
            DevCollection.Clear();
            OnAllDevicesKilled();
        }
    }
}
