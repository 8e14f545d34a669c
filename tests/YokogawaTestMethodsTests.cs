/*
 * Tests for the package from YokogawaTestMethods, running each step by name for nest 0 with string
 * parameters. They cover model selection, erase, blank checks, EPV, program and verify on a
 * prepared unit, and how MssgOK turns an expected error into a pass.
 */
using IDEA.TestExecutive.Core.Models;
using YokogawaManager.Services;

namespace YokogawaManager.Tests;

public class YokogawaTestMethodsTests
{
    private static StepExecutionResult Run(Bench bench, string step, params (string Name, string Value)[] parameters)
    {
        // Each call builds a fresh package for nest 0 reading the bench's models; parameter names
        // must match the step's own, such as IsFlash or MssgOK.
        var package = new YokogawaTestMethods { Nest = 0, ModelProvider = bench.Models }.GetTestMethodPackageDescriptor();
        return package.RunStep(step, new StepExecutionInput { Parameters = parameters.ToDictionary(p => p.Name, p => p.Value) });
    }

    [Fact]
    public void YokogawaSelectModel_SelectsTheCurrentModel_OrItsEEEModelWhenNotFlash()
    {
        using var bench = new Bench();
        var programmer = bench.Prepared().DevCollection[0];
        // Selecting BASE01 first makes the step's switch to DEMO observable.
        programmer.SelectModel("BASE01");

        Assert.True(Run(bench, "YokogawaSelectModel").Passed);
        Assert.Equal("DEMO", programmer.CurrentModel);

        // With IsFlash false the step looks for the EEE model, DEMOEEE, which the unit lacks, so
        // it fails and names it.
        var eee = Run(bench, "YokogawaSelectModel", ("IsFlash", "false"));
        Assert.False(eee.Passed);
        Assert.Contains("DEMOEEE", eee.Message);
    }

    [Fact]
    public void DeviceSteps_EraseBlankCheckEpvNotBlankCheckProgramAndVerify()
    {
        using var bench = new Bench();
        bench.Prepared();

        Assert.True(Run(bench, "YokogawaErase").Passed);
        Assert.True(Run(bench, "YokogawaBlankCheck").Passed);
        Assert.False(Run(bench, "YokogawaNotBlankCheck").Passed);

        // EPV reports its checksum as four hex digits, IsEEprom gives a different value, and
        // afterwards the device no longer reads as blank.
        Assert.Equal(StepExecutionResult.CreatePassedResult("Checksum YokogawaEPV: 0A0A"), Run(bench, "YokogawaEPV"));
        Assert.Equal("Checksum YokogawaEPV: 000A", Run(bench, "YokogawaEPV", ("IsEEprom", "true")).Message);
        Assert.True(Run(bench, "YokogawaNotBlankCheck").Passed);
        Assert.False(Run(bench, "YokogawaBlankCheck").Passed);

        Assert.True(Run(bench, "YokogawaProgram").Passed);
        Assert.True(Run(bench, "YokogawaVerify").Passed);
    }

    [Fact]
    public void FailingSteps_PassOnlyWhenTheErrorContainsMssgOK()
    {
        using var bench = new Bench();
        // Skipping loading leaves an empty buffer, so EPV fails here.
        bench.Settings(", \"NetImpressSkipSrecLoading\": true");
        bench.Prepared();

        // Retries and the wait between them are passed as strings; the step still fails after
        // retrying.
        var epv = Run(bench, "YokogawaEPV", ("Retries", "2"), ("Wait Between Retries", "1"));
        Assert.False(epv.Passed);
        // Passing the exact failure text as MssgOK turns the same failure into a pass, while
        // Verify without it still fails.
        Assert.True(Run(bench, "YokogawaEPV", ("MssgOK", epv.Message)).Passed);
        Assert.False(Run(bench, "YokogawaVerify").Passed);
        Assert.True(Run(bench, "YokogawaErase", ("MssgOK", epv.Message)).Passed);
    }
}
