/*
 * A TCP device descriptor that adds one flag, ShowWindow, kept in the serializable data under the
 * key "showWindow". UpdateEditableData copies the flag from that data into the property, and
 * UpdateSerializableData writes it back. Both methods let the base class handle its own fields
 * first.
 */
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Descriptors;

namespace YokogawaManager.Models;

public class YokogawaDescriptor : TcpDeviceDescriptor
{
    private const string _showWindowKey = "showWindow";
    private bool _showWindow;
    public bool ShowWindow
    {
        get => _showWindow;
        set => SetProperty(ref _showWindow, value);
    }

    public YokogawaDescriptor(IHardwareSerializableDescriptor devDesc) : base(devDesc)
    {
    }

    public YokogawaDescriptor(TcpConnectionDescriptor devConn, bool showWindow)
        : base(devConn, HardwareDeviceType.yokogawaTM)
    {
        ShowWindow = showWindow;
    }

    public override void UpdateEditableData()
    {
        base.UpdateEditableData();
        ShowWindow = GetDataValue<bool>(_showWindowKey);
    }

    public override void UpdateSerializableData()
    {
        base.UpdateSerializableData();
        SetDataValue(_showWindowKey, ShowWindow);
    }
}
