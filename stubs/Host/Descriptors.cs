// Stand-in for the test-executive host's device descriptors (IDEA.CommonModels.Interfaces,
// IDEA.CommonModels.Connection, IDEA.Hardware.Descriptors): the stored form of a device and the TCP
// descriptor that reads and writes it. The host program itself is not rebuilt.
using System.Text.Json.Nodes;
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;

namespace IDEA.CommonModels.Interfaces
{
    /// <summary>
    /// A device as the host stores it.
    /// </summary>
    public interface IHardwareSerializableDescriptor
    {
        int Id { get; set; }
        string Name { get; set; }
        bool Enabled { get; set; }
        Dictionary<string, JsonNode?> Data { get; }
    }
}

namespace IDEA.CommonModels
{
    public class HardwareSerializableDescriptor : IHardwareSerializableDescriptor
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
        public Dictionary<string, JsonNode?> Data { get; init; } = [];
    }
}

namespace IDEA.CommonModels.Connection
{
    public record TcpConnectionDescriptor(string IPAddress, int Port);
}

namespace IDEA.Hardware.Descriptors
{
    public class TcpDeviceDescriptor
    {
        private const string IPAddressKey = "IPAddress";
        private const string PortKey = "Port";

        public IHardwareSerializableDescriptor SerializableDescriptor { get; }
        public HardwareDeviceType DeviceType { get; }
        public TcpConnectionDescriptor Connection { get; set; }
        public int Id => SerializableDescriptor.Id;
        public string Name => SerializableDescriptor.Name;
        public bool Enabled => SerializableDescriptor.Enabled;

        public TcpDeviceDescriptor(IHardwareSerializableDescriptor devDesc)
        {
            SerializableDescriptor = devDesc;
            Connection = new TcpConnectionDescriptor(string.Empty, 0);
            UpdateEditableData();
        }

        public TcpDeviceDescriptor(TcpConnectionDescriptor devConn, HardwareDeviceType deviceType)
        {
            SerializableDescriptor = new HardwareSerializableDescriptor();
            DeviceType = deviceType;
            Connection = devConn;
        }

        /// <summary>
        /// Reads the editable properties from the stored form.
        /// </summary>
        public virtual void UpdateEditableData()
        {
            Connection = new TcpConnectionDescriptor(GetDataValue<string>(IPAddressKey) ?? string.Empty, GetDataValue<int>(PortKey));
        }

        /// <summary>
        /// Writes the editable properties back into the stored form.
        /// </summary>
        public virtual void UpdateSerializableData()
        {
            SetDataValue(IPAddressKey, Connection.IPAddress);
            SetDataValue(PortKey, Connection.Port);
        }

        /// <summary>
        /// The value stored under the key, or the type's default when there is none.
        /// </summary>
        protected T? GetDataValue<T>(string key)
        {
            return SerializableDescriptor.Data.TryGetValue(key, out var value) && value != null ? value.GetValue<T>() : default;
        }

        protected void SetDataValue<T>(string key, T value)
        {
            SerializableDescriptor.Data[key] = JsonValue.Create(value);
        }

        protected void SetProperty<T>(ref T field, T value)
        {
            field = value;
        }
    }
}
