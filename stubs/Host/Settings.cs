// Stand-in for the test-executive host's settings (IDEA.Settings.Manager, IDEA.Settings.Attributes,
// IDEA.MVVM): a settings node is read from the host's settings JSON file over the defaults its
// attributes give. The host program itself is not rebuilt.
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using IDEA.Settings.Attributes;

namespace IDEA.MVVM
{
    public abstract record BindableRecordBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}

namespace IDEA.Settings.Attributes
{
    /// <summary>
    /// The value a setting takes when the settings file does not give one. The flag is kept as
    /// given; the stand-in does not use it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class JsonDefaultValueAttribute(object value, bool flag) : Attribute
    {
        public object Value { get; } = value;
        public bool Flag { get; } = flag;
    }
}

namespace IDEA.Settings.Manager
{
    public class SettingsManager
    {
        public static SettingsManager Instance { get; } = new();

        /// <summary>
        /// The host's settings JSON file: one node (object) per settings type.
        /// </summary>
        public string? FilePath { get; set; }

        /// <summary>
        /// A new T with the [JsonDefaultValue] of each property, overridden by the values under
        /// the node in the settings file.
        /// </summary>
        public T GetNode<T>(string node) where T : new()
        {
            var settings = new T();
            foreach (var property in typeof(T).GetProperties())
            {
                if (property.GetCustomAttribute<JsonDefaultValueAttribute>() is { } defaultValue)
                    property.SetValue(settings, defaultValue.Value);
            }

            if (FilePath == null || !File.Exists(FilePath))
                return settings;

            using var document = JsonDocument.Parse(File.ReadAllText(FilePath));
            if (!document.RootElement.TryGetProperty(node, out var values))
                return settings;

            foreach (var value in values.EnumerateObject())
            {
                var property = typeof(T).GetProperty(value.Name);
                property?.SetValue(settings, value.Value.Deserialize(property.PropertyType));
            }
            return settings;
        }
    }
}
