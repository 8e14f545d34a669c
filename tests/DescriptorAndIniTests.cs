/*
 * Checks that ShowWindow and the connection survive a round trip through the stored form, and that
 * the INI writer rewrites only the first matching key line and leaves the file unchanged for an
 * absent key.
 */
using IDEA.CommonModels.Connection;
using YokogawaManager.Helpers;
using YokogawaManager.Models;

namespace YokogawaManager.Tests;

public class DescriptorAndIniTests
{
    [Fact]
    public void YokogawaDescriptor_KeepsShowWindowThroughTheStoredForm()
    {
        var descriptor = new YokogawaDescriptor(new TcpConnectionDescriptor("127.0.0.1", 4096), true);

        descriptor.UpdateSerializableData();
        // The second descriptor is built only from the Data written just above, so it can only
        // pass if every value was stored.
        var stored = new YokogawaDescriptor(descriptor.SerializableDescriptor);

        Assert.True(stored.ShowWindow);
        Assert.Equal(descriptor.Connection, stored.Connection);
    }

    [Fact]
    public void WriteIniSectionKeyValue_RewritesTheFirstKeyLineOnly()
    {
        using var bench = new Bench();
        // The header also contains "TARGET_ADDRESS=" but must stay as it is, and the third line
        // shows that only the first key line changes.
        string[] lines = ["[TARGET_ADDRESS=]", "TARGET_ADDRESS=1.1.1.1", "TARGET_ADDRESS=2.2.2.2"];
        var ini = bench.Write("A.INI", string.Join('\n', lines) + '\n');

        IniHelperUtil.WriteIniSectionKeyValue(ini, "TARGET_ADDRESS", "127.0.0.1");
        Assert.Equal(["[TARGET_ADDRESS=]", "TARGET_ADDRESS=127.0.0.1", "TARGET_ADDRESS=2.2.2.2"], File.ReadAllLines(ini));

        IniHelperUtil.WriteIniSectionKeyValue(ini, "COM_PORT", "1");
        Assert.Equal(["[TARGET_ADDRESS=]", "TARGET_ADDRESS=127.0.0.1", "TARGET_ADDRESS=2.2.2.2"], File.ReadAllLines(ini));
    }
}
