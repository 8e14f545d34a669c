/*
 * Tests for YokogawaService against a Bench: opening devices from descriptors, bringing each
 * nest's unit to the host's current model through UpdateNetImpress, and the checks around it. In
 * these tests a nest is ready once its model is selected, being created from the model files if
 * the unit lacks it, and its buffer sum matches the flash file, unless loading is skipped by a
 * setting. A failed update leaves the next one to start over. Settings are changed through
 * bench.Settings before a service is opened. KillDevices, ReinitializeDevices, S-record summing
 * and nest validation are covered too.
 */
using System.Diagnostics;
using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using YokogawaManager.Services;

namespace YokogawaManager.Tests;

public class YokogawaServiceTests
{
    [Fact]
    public void OpenAllDevices_WritesTargetAddressAndConnectsEachReachableEnabledDevice()
    {
        using var bench = new Bench();
        // Counts devices that fail to open; the handler is attached before OpenAllDevices so no
        // error is missed.
        var openErrors = 0;
        var service = new YokogawaService();
        service.OnDeviceOpenError += (_, _) => openErrors++;
        // One descriptor per outcome: device 1 on the bench port, device 2 on port 4097 where
        // nothing listens, device 3 disabled.
        service.Descriptors.AddRange([new(Bench.Device(1)), new(Bench.Device(2, port: 4097)), new(Bench.Device(3, enabled: false))]);

        service.OpenAllDevices();

        Assert.Contains("TARGET_ADDRESS=127.0.0.1", File.ReadAllLines(bench.Ini));
        Assert.Equal([true, false, false], service.DevCollection.Select(d => d.IsConnected));
        Assert.Equal(["BASE01.YIM"], service.DevCollection[0].Models);
        // Only the unreachable device raises an open error; the disabled one stays disconnected
        // without one.
        Assert.Equal(1, openErrors);
    }

    [Fact]
    public void UpdateNetImpress_CreatesTheMissingModelFromItsFilesThenLoadsAndVerifiesTheBuffer()
    {
        using var bench = new Bench();
        var service = Bench.Open(Bench.Device(1));

        // The first argument is a count of nests (1 here, DevCount later), while IsNetImpressReady
        // and DevCollection take zero-based indexes.
        Assert.True(service.UpdateNetImpress(1, bench.Models));

        Assert.True(service.IsNetImpressReady(0));
        Assert.Equal("DEMO", service.DevCollection[0].CurrentModel);
        // Creating the model copies its BTP, CM and PRM files into the unit's DEMO folder.
        Assert.Equal(["DEMO.BTP", "DEMO.CM", "DEMO.PRM"], Directory.GetFiles(bench.Unit(Bench.Port, "DEMO")).Select(Path.GetFileName).Order());
        Assert.Equal(Bench.FlashSum, service.DevCollection[0].GetBufferSum());
        Assert.True(service.DevCollection[0].VerifyBuffer());
    }

    [Fact]
    public void UpdateNetImpress_SelectsAModelTheUnitHoldsWithoutCreatingIt()
    {
        using var bench = new Bench();
        // An empty DEMO folder is enough for the unit to hold the model, so the update selects it
        // and copies no files.
        Directory.CreateDirectory(bench.Unit(Bench.Port, "DEMO"));
        var service = Bench.Open(Bench.Device(1));

        Assert.True(service.UpdateNetImpress(1, bench.Models));

        Assert.Empty(Directory.GetFiles(bench.Unit(Bench.Port, "DEMO")));
        Assert.Equal("DEMO", service.DevCollection[0].CurrentModel);
    }

    [Fact]
    public void UpdateNetImpress_WithoutAFlashFile_IsNotReadyUnlessLoadingIsSkipped()
    {
        using var bench = new Bench();
        var flashFile = bench.Models.CurrentModel!.Parameters[YokogawaService.FlashFileColumnName];
        // The original path is kept so it can be restored further down.
        bench.Models.CurrentModel.Parameters[YokogawaService.FlashFileColumnName] = "";
        var service = Bench.Open(Bench.Device(1));

        Assert.False(service.UpdateNetImpress(1, bench.Models));
        Assert.False(service.IsNetImpressReady(0));

        // The next update starts over once the flash file is named.
        bench.Models.CurrentModel.Parameters[YokogawaService.FlashFileColumnName] = flashFile;
        Assert.True(service.UpdateNetImpress(1, bench.Models));
        bench.Models.CurrentModel.Parameters[YokogawaService.FlashFileColumnName] = "";

        // A new service is opened after the setting changes; with loading skipped it is ready
        // despite the blank flash file, and its buffer sum stays 0.
        bench.Settings(", \"NetImpressSkipSrecLoading\": true");
        var skipping = Bench.Open(Bench.Device(1));
        Assert.True(skipping.UpdateNetImpress(1, bench.Models));
        Assert.True(skipping.IsNetImpressReady(0));
        Assert.Equal(0, skipping.DevCollection[0].GetBufferSum());
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void UpdateNetImpress_AgainVerifiesTheBufferOnlyWhenSetToVerifyEveryRun(bool verifyEveryRun, bool readyWithoutFlashFile)
    {
        using var bench = new Bench();
        // bool.ToString gives "True" or "False", so it is lower-cased to form a JSON literal.
        bench.Settings($", \"NetImpressBufferVerificationPerRun\": {verifyEveryRun.ToString().ToLower()}");
        var service = bench.Prepared();
        // With the flash file gone, a second update passes only if it skips re-verifying the
        // buffer: (true, false) expects a failure, (false, true) a pass.
        File.Delete(bench.Models.ReadModelParameters(YokogawaService.FlashFileColumnName));

        Assert.Equal(readyWithoutFlashFile, service.UpdateNetImpress(1, bench.Models));
    }

    [Fact]
    public async Task UpdateNetImpress_WhenTheBufferSumNeverMatches_EndsNotReadyAndStartsOverNextTime()
    {
        using var bench = new Bench();
        // Both records load the same bytes: the file sums them twice, the buffer holds them once.
        var flashFile = bench.Write("DEMO.S19", "S10710000102030400\nS10710000102030400\n");
        var service = Bench.Open(Bench.Device(1));

        // The retrying update must give up by itself; running it on the pool with a 20-second
        // limit turns a hang into a failed test.
        Assert.False(await Task.Run(() => service.UpdateNetImpress(1, bench.Models)).WaitAsync(TimeSpan.FromSeconds(20)));

        File.WriteAllText(flashFile, "S10710000102030400\n");
        // With one record the sums agree and this update passes, so the earlier failure blocks
        // nothing.
        Assert.True(service.UpdateNetImpress(1, bench.Models));
    }

    [Fact]
    public void UpdateNetImpress_AfterTheModelChanged_BringsTheNewModel()
    {
        using var bench = new Bench();
        var service = bench.Prepared();
        // A new name over the same files makes the next update create and select DEMO2 on the
        // unit.
        bench.Models.CurrentModel = new TEReadableModel { Id = 2, Name = "DEMO2", Parameters = bench.Models.CurrentModel!.Parameters };

        Assert.True(service.UpdateNetImpress(1, bench.Models));

        Assert.Equal("DEMO2", service.DevCollection[0].CurrentModel);
        Assert.True(Directory.Exists(bench.Unit(Bench.Port, "DEMO2")));
    }

    [Fact]
    public async Task UpdateNetImpressAsync_PreparesTwoNestsInParallel()
    {
        using var bench = new Bench(4096, 4097);
        // This bench listens on both ports, so both devices connect.
        var service = Bench.Open(Bench.Device(1), Bench.Device(2, port: 4097));

        Assert.True(await service.UpdateNetImpressAsync(service.DevCount, bench.Models));

        Assert.True(service.IsNetImpressReady(0));
        Assert.True(service.IsNetImpressReady(1));
        Assert.True(Directory.Exists(bench.Unit(4097, "DEMO")));

        // One nest finds no current model: the other still passes the barrier, and the update ends.
        Assert.False(await service.UpdateNetImpressAsync(service.DevCount, new ModelGoneOnce(bench.Models)).WaitAsync(TimeSpan.FromSeconds(20)));
    }

    /// <summary>
    /// The host's models, but with no current model at the first ask.
    /// </summary>
    private sealed class ModelGoneOnce(ITEModelDataProvider models) : ITEModelDataProvider
    {
        private int asked;

        /// <summary>
        /// Interlocked.Increment keeps the count right when both nests ask at once, so exactly one
        /// sees null.
        /// </summary>
        public ITEReadableModel? GetCurrentModel() => Interlocked.Increment(ref asked) == 1 ? null : models.GetCurrentModel();

        public string ReadModelParameters(string columnName) => models.ReadModelParameters(columnName);
    }

    [Fact]
    public void KillDevices_DisconnectsAndEndsTheNetImpressProcess_ReinitializeDevicesConnectsAgain()
    {
        using var bench = new Bench();
        // A random name so only the copied program matches the configured process name.
        var processName = "yk" + Guid.NewGuid().ToString("N")[..8];
        var program = Path.Combine(bench.Root, processName);
        // Copying /bin/sleep under that name gives a process that runs 60 seconds unless killed;
        // this ties the test to hosts that have /bin/sleep.
        File.Copy("/bin/sleep", program);
        using var process = Process.Start(program, "60");
        bench.Settings($", \"NetImpressProcessName\": \"{processName}\"");
        var service = bench.Prepared();
        var programmer = service.DevCollection[0];

        service.KillDevices();

        Assert.False(programmer.IsConnected);
        // KillDevices empties DevCollection, so the programmer taken earlier is the only handle
        // left to check.
        Assert.Equal(0, service.DevCount);
        Assert.False(service.IsNetImpressReady(0));
        Assert.True(process.WaitForExit(5000));

        // Reinitializing rebuilds the collection and reconnects, after which an update succeeds
        // again.
        service.ReinitializeDevices();
        Assert.True(service.DevCollection[0].IsConnected);
        Assert.True(service.UpdateNetImpress(1, bench.Models));
    }

    [Fact]
    public void GetFileSum_AddsTheDataBytesOfS1S2AndS3RecordsAndRefusesOtherLines()
    {
        using var bench = new Bench();
        var service = new YokogawaService();
        // The file holds an S0 header, an S1, S2 and S3 record with 2-, 3- and 4-byte addresses,
        // and an S9 trailer; only the three data records' data bytes count.
        var records = bench.Write("sum.S28", "S00600004844521B\nS1051000AABB00\nS206100000CCDD00\nS30710000000EE1100\nS9031000EC\n");

        // AA + BB + CC + DD + EE + 11 = 0x40D, kept to a byte.
        Assert.Equal(0x0D, service.GetFileSum(records));
        // A line that is not a record throws instead of being skipped.
        Assert.Throws<InvalidOperationException>(() => service.GetFileSum(bench.Write("text.S28", "S1051000AABB00\nnot a record\n")));
    }

    [Fact]
    public void ValidateCollectionEx_RefusesANestOutOfRangeOrDisconnected()
    {
        using var bench = new Bench();
        var service = Bench.Open(Bench.Device(1), Bench.Device(2, port: 4097));

        // Nest 0 is connected; index 2 is past both devices, and device 2 has no bench on port
        // 4097.
        service.ValidateCollectionEx(0);
        Assert.Contains("Out of range", Assert.Throws<InvalidOperationException>(() => service.ValidateCollectionEx(2)).Message);
        Assert.Contains("Disconnected", Assert.Throws<InvalidOperationException>(() => service.ValidateCollectionEx(1)).Message);
    }
}
