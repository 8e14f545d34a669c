/*
 * Settings record stored under the node "yokogawaSettings". It holds an INI config file path, the
 * process name that KillProcesses stops, a default .CM file path, and two flags: one to skip
 * S-record loading and one to verify the buffer on each run. Each default comes from its
 * JsonDefaultValue attribute, and every setter goes through SetProperty so bound views are told of
 * changes.
 */
using IDEA.MVVM;
using IDEA.Settings.Attributes;

namespace YokogawaManager.Models;

internal record YokogawaSettings : BindableRecordBase
{
    public const string Node = "yokogawaSettings";

    private string _netImpressConfigFile;
    [JsonDefaultValue(@"C:\Program Files (x86)\REMOTE\REMOTE.INI", false)]
    public string NetImpressConfigFile
    {
        get => _netImpressConfigFile;
        set => SetProperty(ref _netImpressConfigFile, value);
    }

    private string _netImpressProcessName;
    [JsonDefaultValue("Remote", false)]
    public string NetImpressProcessName
    {
        get => _netImpressProcessName;
        set => SetProperty(ref _netImpressProcessName, value);
    }

    private string _netImpressCMFile;
    [JsonDefaultValue(@"C:\iDEA\Flash Files\Programmer Files\Net Impress Files\V1200F820S1.CM", false)]
    public string NetImpressCMFile
    {
        get => _netImpressCMFile;
        set => SetProperty(ref _netImpressCMFile, value);
    }

    private bool _netImpressSkipSrecLoading;
    [JsonDefaultValue(false, false)]
    public bool NetImpressSkipSrecLoading
    {
        get => _netImpressSkipSrecLoading;
        set => SetProperty(ref _netImpressSkipSrecLoading, value);
    }

    private bool _netImpressBufferVerificationPerRun;
    [JsonDefaultValue(true, false)]
    public bool NetImpressBufferVerificationPerRun
    {
        get => _netImpressBufferVerificationPerRun;
        set => SetProperty(ref _netImpressBufferVerificationPerRun, value);
    }
}
