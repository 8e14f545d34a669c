/*
 * Tests for YokogawaProgrammer, run against a Bench that each test disposes and a programmer
 * reached on the loopback address at Bench.Port. They cover creating, selecting and deleting
 * models, refusing bad load paths, and a background connect followed by programming, reading back
 * and reconnecting.
 */
using YokogawaManager.Devices;

namespace YokogawaManager.Tests;

public class YokogawaProgrammerTests
{
    /// <summary>
    /// Sets host and port before Connect, so each test starts from a programmer already linked to
    /// the running bench.
    /// </summary>
    private static YokogawaProgrammer Connected()
    {
        var programmer = new YokogawaProgrammer();
        programmer.SetClientProperties("127.0.0.1", Bench.Port);
        programmer.Connect();
        return programmer;
    }

    [Fact]
    public void Models_AreCreatedSelectedAndDeleted()
    {
        using var bench = new Bench();
        var programmer = Connected();
        var files = bench.Models.CurrentModel!.Parameters;

        // The control module is a fresh bench file, while the BTP and PRM paths come from the
        // bench's current model; creating a model also makes it current.
        programmer.CreateModel("demo", bench.Write("DEMO.CM", "cm"), files["Net Impress BTP"], files["Net Impress PRM"]);
        Assert.Equal(["BASE01.YIM", "DEMO.YIM"], programmer.Models);
        Assert.Equal("demo", programmer.CurrentModel);
        // The unit stores the model upper-cased: "demo" becomes the DEMO folder holding DEMO.PRM.
        Assert.True(File.Exists(Path.Combine(bench.Unit(Bench.Port, "DEMO"), "DEMO.PRM")));

        programmer.SelectModel("BASE01");
        Assert.Equal("BASE01", programmer.CurrentModel);

        programmer.DeleteModel("demo");
        Assert.Equal(["BASE01.YIM"], programmer.Models);
        Assert.Throws<Exception>(() => programmer.SelectModel("demo"));
    }

    [Fact]
    public void Loads_RefuseAWrongExtensionOrAMissingFile()
    {
        using var bench = new Bench();
        var programmer = Connected();
        programmer.SelectModel("BASE01");

        // Each call breaks one rule: DEMO.txt exists but has the wrong extension, NONE.PRM has the
        // right extension but is never written.
        Assert.Contains(".CM extension", Assert.Throws<InvalidOperationException>(() => programmer.LoadControlModule(bench.Write("DEMO.txt", "cm"))).Message);
        Assert.Contains("does not exists", Assert.Throws<InvalidOperationException>(() => programmer.LoadParameterModule(Path.Combine(bench.Root, "NONE.PRM"))).Message);
    }

    [Fact]
    public void BeginConnect_ConnectsInTheBackground_ThenTheDeviceReadsWhatWasProgrammed()
    {
        using var bench = new Bench();
        var programmer = new YokogawaProgrammer();
        programmer.SetClientProperties("127.0.0.1", Bench.Port);

        programmer.BeginConnect();
        // BeginConnect returns at once, so the test polls for up to 5 seconds until a model list
        // appears.
        Assert.True(SpinWait.SpinUntil(() => programmer.Models != null, 5000));

        Assert.Equal("Impress v1, module v1, sw v1", programmer.ReadVersion());
        programmer.SelectModel("BASE01");
        programmer.LoadHexFile(bench.Models.ReadModelParameters("Net Impress Flash File"));
        Assert.Equal(Bench.FlashSum, programmer.Program());
        Assert.Equal(Bench.FlashSum, programmer.Read());

        // The same instance can be connected again after Disconnect.
        programmer.Disconnect();
        Assert.False(programmer.IsConnected);
        programmer.Connect();
        Assert.True(programmer.IsConnected);
    }
}
