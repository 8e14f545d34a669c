// The start: plays the test-executive host's part. Reads the station file, opens the programmers,
// prepares every nest for the current model, runs the station's steps on each ready nest and
// closes the programmers.
using System.Text.Json;
using IDEA.CommonModels;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Test;
using Serilog;
using YokogawaManager.Models;
using YokogawaManager.Services;
using YokogawaManager.Tests;

// The full path is also handed to the settings manager, so this one JSON file serves both as the
// station description and as the host settings file that GetNode reads its nodes from.
var stationFile = Path.GetFullPath(args.Length > 0 ? args[0] : "station.json");
// Case-insensitive matching lets keys such as "devices", "model" and "steps" fill the record
// properties.
var station = JsonSerializer.Deserialize<Station>(File.ReadAllText(stationFile),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
SettingsManager.Instance.FilePath = stationFile;
Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

var service = new YokogawaService();
// The service is stored under its own type, YokogawaService, so
// GetRegisteredService<YokogawaService> returns this instance.
ServiceManager.RegisterService(service);
// OpenAllDevices opens one device per descriptor in list order, so nest i is the i-th entry of
// Devices.
service.Descriptors.AddRange(station.Devices.Select(device => new YokogawaDescriptor(device)));
service.OpenAllDevices();

var modelProvider = new TEModelDataProvider { CurrentModel = station.Model };
// Any question asked through the console dialog counts as yes only when the typed line starts with
// y.
var updated = await service.UpdateNetImpressAsync(service.DevCount, modelProvider, new ConsoleDialogService());
Console.WriteLine($"UpdateNetImpress: {updated}");

for (var nest = 0; nest < service.DevCount; nest++)
{
    var ready = service.IsNetImpressReady(nest);
    Console.WriteLine($"Nest {nest + 1} ready: {ready}");
    if (!ready)
        continue;

    var package = new YokogawaTestMethods { Nest = nest, ModelProvider = modelProvider }.GetTestMethodPackageDescriptor();
    foreach (var step in station.Steps)
    {
        // RunStep calls the package's public method named after the step through reflection; an
        // unknown name throws MissingMethodException and ends the run, and a missing Parameters
        // becomes empty so each step falls back to its defaults.
        var result = package.RunStep(step.Name, new StepExecutionInput { Parameters = step.Parameters ?? [] });
        Console.WriteLine($"Nest {nest + 1} {step.Name}: {(result.Passed ? "PASS" : "FAIL")} {result.Message}");
    }
}

service.KillDevices();
Log.CloseAndFlush();

record Step(string Name, Dictionary<string, string>? Parameters);

record Station(List<HardwareSerializableDescriptor> Devices, TEReadableModel Model, List<Step> Steps);
