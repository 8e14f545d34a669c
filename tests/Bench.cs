using System.Text.Json.Nodes;
using IDEA.CommonModels;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.Core.Test;
using YokogawaManager.Models;
using YokogawaManager.Services;

// The settings file and the units folder are the whole process's, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YokogawaManager.Tests;

/// <summary>
/// A test station in a folder of its own: the units, the host's settings file, REMOTE.INI, the
/// CM/BTP/PRM files and a flash file, and the current model DEMO that names them.
/// </summary>
internal sealed class Bench : IDisposable
{
    public const int Port = 4096;
    // The sum of the flash file's data bytes: 01 + 02 + 03 + 04.
    public const int FlashSum = 0x0A;

    public string Root { get; } = Directory.CreateTempSubdirectory("yokogawa").FullName;
    public string Ini => Path.Combine(Root, "REMOTE.INI");
    public TEModelDataProvider Models { get; } = new();

    public Bench(params int[] unitPorts)
    {
        Environment.SetEnvironmentVariable("NETIMPRESS_UNITS", Path.Combine(Root, "units"));
        foreach (var port in unitPorts.DefaultIfEmpty(Port))
            Directory.CreateDirectory(Unit(port, "BASE01"));
        Write("REMOTE.INI", "[REMOTE]\nTARGET_ADDRESS=0.0.0.0\n");
        Models.CurrentModel = new TEReadableModel
        {
            Id = 1,
            Name = "DEMO",
            Parameters =
            {
                [YokogawaService.FlashFileColumnName] = Write("DEMO.S19", "S0030000FC\nS10710000102030400\nS9031000EC\n"),
                [YokogawaService.BTPFileColumnName] = Write("DEMO.BTP", "btp"),
                [YokogawaService.PRMFileColumnName] = Write("DEMO.PRM", "prm"),
            }
        };
        Settings();
    }

    /// <summary>
    /// The folder of a model on the unit at 127.0.0.1:port.
    /// </summary>
    public string Unit(int port, string model = "") => Path.Combine(Root, "units", $"127.0.0.1_{port}", model == "" ? "" : model + ".YIM");

    public string Write(string name, string text)
    {
        var path = Path.Combine(Root, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Writes the yokogawaSettings node; extra holds more "name": value pairs.
    /// </summary>
    public void Settings(string extra = "")
    {
        var cm = Write("DEMO.CM", "cm");
        var node = $"\"NetImpressConfigFile\": {JsonValue.Create(Ini).ToJsonString()}, \"NetImpressCMFile\": {JsonValue.Create(cm).ToJsonString()}";
        SettingsManager.Instance.FilePath = Write("settings.json", $"{{ \"yokogawaSettings\": {{ {node}{extra} }} }}");
    }

    public static HardwareSerializableDescriptor Device(int id, int port = Port, bool enabled = true) => new()
    {
        Id = id,
        Name = $"nest {id}",
        Enabled = enabled,
        Data = { ["IPAddress"] = "127.0.0.1", ["Port"] = port, ["showWindow"] = false },
    };

    /// <summary>
    /// A registered service with a descriptor for each stored device, opened.
    /// </summary>
    public static YokogawaService Open(params HardwareSerializableDescriptor[] devices)
    {
        var service = new YokogawaService();
        ServiceManager.RegisterService(service);
        service.Descriptors.AddRange(devices.Select(d => new YokogawaDescriptor(d)));
        service.OpenAllDevices();
        return service;
    }

    /// <summary>
    /// A service on one device, opened and brought to the current model.
    /// </summary>
    public YokogawaService Prepared()
    {
        var service = Open(Device(1));
        Assert.True(service.UpdateNetImpress(1, Models));
        return service;
    }

    public void Dispose()
    {
        Directory.Delete(Root, true);
    }
}
