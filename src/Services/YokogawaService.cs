/*
 * Drives a set of Net Impress programmers, one per nest. Opening a device writes its target
 * address to an INI file, connects it, and appends a state and a ready flag to two lists that are
 * indexed like the device collection. An update runs a per-device state machine that initializes,
 * creates or selects a model, loads the flash image into the device buffer and compares the buffer
 * sum with the file sum. UpdateNetImpress runs these machines in parallel and uses a countdown
 * event sized to the device count as a barrier. States persist between updates, so a device
 * already at Ready is not reloaded unless the script changes or ReinitSM resets it.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

using IDEA.CommonModels.Interfaces;
using IDEA.CommonModels;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Descriptors;
using IDEA.Hardware.Services;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.Utilities;
using Serilog;
using YokogawaManager.Devices;
using YokogawaManager.Enums;
using YokogawaManager.Extensions;
using YokogawaManager.Helpers;
using YokogawaManager.Models;
using YokogawaManager.Properties;
using System.Linq;

namespace YokogawaManager.Services
{
    /// <summary>
    /// Class to implement all Yokogawa in Fixture
    /// </summary>
    public class YokogawaService : DeviceService<YokogawaProgrammer, YokogawaDescriptor>
    {

        #region Constructor

        public YokogawaService()
        {
            // Both lists start empty, and OpenDevice appends one entry to each for every device it
            // opens.
            NetImpressStates = [];
            NetImpressCanStart = [];
        }
        #endregion

        #region Properties

        /// <summary>
        /// Per-device position in the NetImpressTasks state machine, read at the start of each
        /// update so a device resumes where it stopped.
        /// </summary>
        private readonly List<NetImpressState> NetImpressStates;
        /// <summary>
        /// Per-device ready flag: cleared at the start of each NetImpressTasks run and set only
        /// when Ready is reached, so UpdateNetImpress and IsNetImpressReady report these values.
        /// </summary>
        private readonly List<bool> NetImpressCanStart;
        
        /// <summary>
        /// Barrier shared by the device tasks. It is created with the device count once all devices
        /// are opened and reset at each update. While null, tasks run without synchronizing.
        /// </summary>
        private CountdownEvent? _cde;

        /// <summary>
        /// Column Name for the flash files at the Test Methdo Grid view
        /// </summary>
        public const string FlashFileColumnName = "Net Impress Flash File";

        /// <summary>
        /// Column Name for the PRM files at the Test Methdo Grid view
        /// </summary>
        public const string PRMFileColumnName = "Net Impress PRM";

        /// <summary>
        /// Column Name for the BTP files at the Test Methdo Grid view
        /// </summary>
        public const string BTPFileColumnName = "Net Impress BTP";
        #endregion

        /// <summary>
        /// Stores the current script being tested, for the test methods decides if application state change the model.
        /// </summary>
        private ITEReadableModel CurrentScript { get; set; }

        #region Service Overrides

        /// <summary>
        /// Identifies which hardware type this service handles.
        /// </summary>
        public override HardwareDeviceType DeviceType { get; } = HardwareDeviceType.Yokogawa;
        public override event EventHandler? OnDeviceConnected;
        public override event EventHandler? OnDeviceDisconnected;
        public override event EventHandler? OnDeviceOpenError;
        public override event EventHandler? OnDeviceCloseError;

        /// <summary>
        /// Raised from the finally block of UpdateNetImpress, so it fires after every update
        /// whether it passed, failed or threw.
        /// </summary>
        public event EventHandler? OnUpdateNetImpressFinished;


        /// <summary>
        /// Serializes file reads in GetFileSum, which parallel device tasks can call on the same
        /// flash file at the same moment.
        /// </summary>
        private readonly Lock _lockFile = new();

        /// <summary>
        /// Relays a programmer's disconnect as this service's OnDeviceDisconnected, with the
        /// endpoint in the event arguments.
        /// </summary>
        private void OnDisconnected(string ip, int port)
        {
            Log.Warning("Yokogawa {Disconnected} @ {Ip}:{Port}", Resource.Disconnected, ip, port);
            OnDeviceDisconnected?.Invoke(this, new DeviceConnectionEventArgs(ip, port));
        }

        /// <summary>
        /// Relays a programmer's connect as OnDeviceConnected, with the endpoint in the event
        /// arguments.
        /// </summary>
        private void OnConnected(string ip, int port)
        {
            Log.Information("Yokogawa {Connected} @ {Ip}:{Port}", Resource.Connected, ip, port);
            OnDeviceConnected?.Invoke(this, new DeviceConnectionEventArgs(ip, port));
        }

        #region Device create / destroy overrides

        public override void OnOpeningAllDevices()
        {
        }

        public override void OnAllDevicesOpened()
        {
            // Each device task signals once and then waits, so every device task must signal
            // before any of them gets past the barrier.
            _cde = new CountdownEvent(this.DevCount);
        }

        /// <summary>
        /// Open a device into the service device collection
        /// </summary>
        /// <param name="device">The instrument device.</param>
        /// <exception cref="Exception"></exception>
        protected override YokogawaProgrammer OpenDevice(YokogawaDescriptor device)
        {
            // Write the IP configuration value for the target Ip address in the INI file
            var tcp = device.Connection;
            // The target address goes into the configured Net Impress INI file. A failure here is
            // only logged, and the device is still created and connected.
            try
            {
                var settings =SettingsManager.Instance.GetNode<YokogawaSettings>(YokogawaSettings.Node);
                IniHelperUtil.WriteIniSectionKeyValue(settings.NetImpressConfigFile,"TARGET_ADDRESS", tcp.IPAddress);
            }
            catch (Exception e)
            {
                Log.Error(e, "Yokogawa[{ID}] Write REMOTE.ini file error.", device.Id);
            }


            // The programmer is returned on every path, including a disabled device and a failed
            // connect.
            var yokogawaDevice = new YokogawaProgrammer
            {
                Name = device.Name,
            };
            yokogawaDevice.SetClientProperties(tcp.IPAddress, tcp.Port);
            yokogawaDevice.OnConnected += OnConnected;
            yokogawaDevice.OnDisconnected += OnDisconnected;
            
            // Entries are appended before the index check, so devices that open in Id order find
            // their slot. For example, the third device opened with Id 3 sees Count 3 and writes
            // to index 2.
            NetImpressStates.Add(NetImpressState.Initialize);
            NetImpressCanStart.Add(false);

            try
            {
                
                // Device Ids are 1-based and list indexes are 0-based.
                var devIdx = device.Id-1;
                if (devIdx < 0 || devIdx >= NetImpressStates.Count)
                {
                    throw new IndexOutOfRangeException($"Device Id is out of range of the yokogawa state colelction. Idx: {devIdx}, Col Count: {NetImpressStates.Count}");
                }
                NetImpressStates[devIdx] = NetImpressState.Initialize;
                // Proceed to connect.
                if (device.Enabled is false)
                {
                    return yokogawaDevice;
                }
                yokogawaDevice.ShowWindow(device.ShowWindow);
                yokogawaDevice.Connect();

            }
            catch (Exception e)
            {
                // Index and connect failures are logged and raised as OnDeviceOpenError rather
                // than thrown.
                Log.Error(e, "Yokogawa[{ID}] connect error.", device.Id);
                OnDeviceOpenError?.Invoke(this, new DeviceErrorEventArgs("Yokogawa Open device error", e));
            }
            return yokogawaDevice;
        }

        public override void OnKillingAllDevices()
        {
        }

        public override void OnAllDevicesKilled()
        {
            // Flags are cleared and processes are killed only when no devices remain. Otherwise
            // the lists stay as they were.
            if (DevCount > 0) return;

            Log.Debug("Clearing Yokogawa Flags");
            NetImpressStates.Clear();
            NetImpressCanStart.Clear();

            // Kill processes
            YokogawaServiceExtensions.KillProcesses();
        }

        /// <summary>
        /// Close a device into the service device collection.
        /// </summary>
        /// <param name="yokogawa">The instrument device.</param>
        protected override void KillDevice(YokogawaProgrammer yokogawa)
        {
            try
            {
                // A failed disconnect is logged and raised as OnDeviceCloseError instead of
                // propagating.
                yokogawa.Disconnect();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error closing yokogawa at IP address {IP}.", yokogawa.IP);
                OnDeviceCloseError?.Invoke(this, new DeviceErrorEventArgs("Yokogawa Close device error", e));
            }
        }

        #endregion

        public void ReinitializeDevices()
        {
            // Devices are killed before reopening, so the per-device lists can be emptied before
            // OpenDevice appends fresh entries.
            this.KillDevices();
            this.OpenAllDevices();
        }

        public bool IsNetImpressReady(int devIdx)
        {
            // Returns false for an index past the collection or for a disconnected device.
            // Otherwise it returns the flag left by the last update.
            if (!ValidateCollection(devIdx)) return false;

            return NetImpressCanStart[devIdx];
        }

        #endregion

        #region Device controls
        /// <summary>
        /// Async entry point to update net impress devices.
        /// </summary>
        /// <param name="nestCount"></param>
        /// <param name="modelReader"></param>
        /// <param name="dialogService"></param>
        public async Task<bool> UpdateNetImpressAsync(int nestCount, ITEModelDataProvider modelReader, ITestExecDialogService? dialogService = null)
            => await Task.Run(() => this.UpdateNetImpress(nestCount, modelReader, dialogService));

        /// <summary>
        /// Returns true only when every device ended its update at Ready. Any exception is logged
        /// and yields false, including a device task failure that Parallel.For wraps.
        /// </summary>
        public bool UpdateNetImpress(int nestCount, ITEModelDataProvider modelReader, ITestExecDialogService? dialogService = null)
        {
            try
            {
                dialogService?.RaiseProgressDialog(Resource.Updating + " Net Impress", $"Net Impress {Resource.Is.ToLower()} {Resource.Updating.ToLower()}, {Resource.DoNotClose.ToLower()} ");

                // Reset restores the barrier to its initial count, so the same event serves each
                // update.
                _cde?.Reset();

                if (this.DevCount == 0)
                {
                    throw new InvalidOperationException("No Net Impress devices found");
                }
                // One flag per device is required, because each device task reads and writes the
                // flag at its own index.
                if (this.DevCount != NetImpressCanStart.Count)
                {
                    throw new InvalidOperationException("Net Impress devices count does not match the flags to start programmers");
                }
                // With one device the task runs on the calling thread. The barrier of count one
                // lets it through after its own signal.
                if (this.DevCount == 1)
                {
                    this.NetImpressTasks(0, modelReader, dialogService);  // Update NI
                    return NetImpressCanStart[0];
                }

                // nestCount sets how many device tasks run, and each index addresses both
                // DevCollection and the flag lists.
                var resultParallel = Parallel.For(0, nestCount, (nest, state) =>
                {
                    this.NetImpressTasks(nest, modelReader, dialogService);  // Update NI
                });

                // After a completed loop, the result is true only if all flags are set. For
                // example, flags [true, false] give false.
                if (resultParallel.IsCompleted)
                    return NetImpressCanStart.All(s => s);

            }
            catch (Exception e)
            {
                // Parallel.For wraps task failures in an AggregateException, so the first inner
                // message is preferred when there is one.
                var msg = $"Error {Resource.Updating} Net Impress: " + (e.InnerException == null ? e.Message : e.InnerException.Message);
                Log.Error(e, "{Message}", msg);
            }
            finally
            {
                OnUpdateNetImpressFinished?.Invoke(this, new  EventArgs());
            }
            return false;
        }

        /// <summary>
        /// Builds a device model named after the current script. It uses the CM file from settings
        /// and the BTP and PRM files from the model's parameter columns. Any failure is rethrown as
        /// InvalidOperationException that carries only the original message.
        /// </summary>
        private void CreateModel(
            int devIdx,
            ITEModelDataProvider modelReader)
        {
            try
            {

                var script = modelReader.GetCurrentModel()
                             ?? throw new InvalidOperationException(Resource.CreateModelError + ", " +
                                                                    Resource.ScriptNull + ".");
                var netImpressCMFile = SettingsManager.Instance.GetNode<YokogawaSettings>(YokogawaSettings.Node).NetImpressCMFile;
                var netImpressBTPFile = modelReader.ReadModelParameters(BTPFileColumnName);
                var netImpressPRMFile = modelReader.ReadModelParameters(PRMFileColumnName);
                netImpressCMFile.FileExists();
                netImpressBTPFile.FileExists();
                netImpressPRMFile.FileExists();

                DevCollection[devIdx].CreateModel(script.Name, netImpressCMFile, netImpressBTPFile, netImpressPRMFile);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("CreateModel() error: " + e.Message);
            }
        }

        /// <summary>
        /// Selects the device model whose name matches the current script. Failures are rethrown
        /// with a LoadModel prefix so the state machine log shows which step failed.
        /// </summary>
        private void LoadModel(
            int devIdx,
            ITEModelDataProvider modelReader)
        {
            try
            {
                var script = modelReader.GetCurrentModel()
                             ?? throw new InvalidOperationException(Resource.CreateModelError + ", " + Resource.ScriptNull + ".");
                DevCollection[devIdx].SelectModel(script.Name);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("LoadModel() error: " + e.Message);
            }
        }

        /// <summary>
        /// Loads the flash file named in the model's flash column into the device buffer.
        /// </summary>
        private void LoadBuffer(int nest, ITEModelDataProvider modelReader)
        {
            try
            {
                var flashFile = modelReader.GetFlashFile(FlashFileColumnName);
                DevCollection[nest].LoadHexFile(flashFile);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("LoadBuffer() error: " + e.Message);
            }
        }
        
        /// <summary>
        /// Compares the byte sum of the flash file with the device buffer sum. A mismatch returns
        /// false at once. Only exceptions are retried, for up to three attempts one second apart,
        /// and the third failure is rethrown.
        /// </summary>
        private bool VerifyBuffer(int nest, ITEModelDataProvider modelReader)
        {
            var retries = 3;
            // The condition tests and then decrements, so attempts see retries as 2, 1 and 0
            // inside the loop, and the catch rethrows when it sees 0.
            while (retries-->0)
            {
                try
                {

                    string flashFile;
                    try
                    {
                        flashFile = modelReader.GetFlashFile(FlashFileColumnName);
                    }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException($"VerifyBuffer(). Error getting flash file in nest {nest}. {e.Message}");
                    }

                    int fileSum;
                    try
                    {
                        fileSum = GetFileSum(flashFile);
                    }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException($"VerifyBuffer(). Error getting file sum in nest {nest}. {e.Message}");
                    }
                    
                    try
                    {
                        // Wait for the sum to appear, else throw an exception.
                        var bufferSum = DevCollection[nest].GetBufferSum();
                        Log.Information("SumFile: 0x{SumFile}, SumBuffer: 0x{SumBuffer}",
                            fileSum.ToString("X4"), bufferSum.ToString("X4"));
                        // Equality alone decides the result, and NetImpressTasks reacts to false
                        // by reloading the buffer.
                        return (bufferSum == fileSum);
                    }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException($"VerifyBuffer(). Error getting buffer sum in nest {nest}. {e.Message}");
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error verifying buffer.");
                    if (retries > 0)
                    {
                        Log.Debug("Retrying verify buffer...");
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            // Reached only if the loop body never runs.
            Log.Error("Retries in VerifyBuffer started in zero.");
            return false;
        }
        #endregion

        /// <summary>
        /// 
        /// </summary>
        /// <param name="filename"> file.cls</param>
        public int GetFileSum(string filename)
        {
            // Sums the data bytes of every S1, S2 and S3 record of an S-record file into a byte,
            // so the result wraps modulo 256 and lies in 0 to 255. Records of other S types add
            // nothing.
            List<string> lines;
            lock (_lockFile)
            {
                // The whole file is read inside the lock before parsing, so only one caller holds
                // it open at a time.
                lines = File.ReadAllLines(filename).ToList();
            }

            byte sum = 0;
            // Read a file every line
            foreach (var line in lines)
            {
                // Match data type
                var rxType = Regex.Match(line, @"S\d").Value;
                // Any line without an S followed by a digit, such as a blank line, aborts the sum
                // with an exception.
                if (string.IsNullOrEmpty(rxType))
                {
                    throw new InvalidOperationException($"{Resource.SRECtype} {Resource.NotFound.ToLower()}.");
                }

                // Match data from S1/2/3
                string? rxData = string.Empty;
                string rxAddress = string.Empty;
                // The two hex digits after the type give the record's byte count, which covers
                // address, data and checksum. Doubling converts it to characters: for example, 13
                // hex is 19 bytes, or 38 characters.
                var hexCharCount = Convert.ToInt32(Regex.Match(line, @"(?<=S\d)([A-F0-9]{2})").Value, 16) * 2;

                switch (rxType)
                {
                    case "S1":
                        // S1 has a 2-byte address and a 1-byte checksum, which take 6 characters.
                        // In the example, 38 minus 6 leaves 32 characters, or 16 data bytes. The
                        // lookbehind skips the 2 count and 4 address characters.
                        hexCharCount -= 6;
                        rxData = Regex.Match(line, @"(?<=S\d[A-F0-9]{6})([A-F0-9]{" + hexCharCount + @"})").Value;
                        rxAddress = @"(?<=S\d{3})([A-F0-9]{4})";
                        break;
                    case "S2":
                        // S2 has a 3-byte address: 6 address and 2 checksum characters are
                        // removed, and 8 characters are skipped before the data.
                        hexCharCount -= 8;
                        rxData = Regex.Match(line, @"(?<=S\d[A-F0-9]{8})([A-F0-9]{" + hexCharCount + @"})").Value;
                        rxAddress = @"(?<=S\d{3})([A-F0-9]{6})";
                        break;
                    case "S3":
                        // S3 has a 4-byte address: 8 address and 2 checksum characters are
                        // removed, and 10 characters are skipped before the data.
                        hexCharCount -= 10;
                        rxData = Regex.Match(line, @"(?<=S\d[A-F0-9]{10})([A-F0-9]{" + hexCharCount + @"})").Value;
                        rxAddress = @"(?<=S\d{3})([A-F0-9]{8})";
                        break;
                    default:
                        continue;
                }

                // Data that is shorter than the count or not uppercase hex leaves the match empty.
                // The address pattern is used only to build this message.
                if (string.IsNullOrEmpty(rxData))
                {
                    throw new InvalidOperationException($@"{Resource.CouldNotRetrieveData} {Resource.At} {Resource.Address} {Regex.Match(line, rxAddress).Value}. {Resource.FileName}: {filename}");
                }

                // Convert the ASCII into Hex and compute the checksum
                for (var i = 0; i < rxData.Length; i += 2)
                {
                    // Each character pair forms one byte, with the first digit shifted into the
                    // upper nibble. For example, '3' and 'F' give 0x3F.
                    var highNibble = (byte)(rxData[i].GetCharValue() << 4);
                    var lowNibble = rxData[i + 1].GetCharValue();

                    sum += (byte)(highNibble | lowNibble);

                }
            }
            return sum;

        }

        /// <summary>
        /// Validate if the nest number is in the yogawa Collection
        /// </summary>
        /// <param name="devIdx">device collection index</param>
        /// <exception cref="Exception"></exception>
        public void ValidateCollectionEx(int devIdx)
        {
            // Indexes are 0-based, but the messages number devices from 1.
            if (devIdx >= DevCollection.Count)
                throw new InvalidOperationException($"Net Impress #{devIdx + 1} Out of range from collection.");


            // A device that is in range but not connected is rejected too, so disabled devices
            // fail validation as well.
            if (!DevCollection[devIdx].IsConnected)
                throw new InvalidOperationException($"Net Impress #{devIdx + 1} {Resource.Disconnected}.");

        }

        /// <summary>
        /// Validate if the nest number is in the yogawa Collection
        /// </summary>
        /// <param name="devIdx">device collection index</param>
        private bool ValidateCollection(int devIdx)
        {
            // Turns the exceptions of ValidateCollectionEx into false and logs the reason.
            try
            {
                ValidateCollectionEx(devIdx);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "invalid netImpres collection");
                return false;
            }
        }

        internal void ReinitSM(int devIdx)
        {
            // Makes the device's next update start again from Initialize and marks it not ready.
            // Invalid or disconnected indexes are ignored.
            if (!ValidateCollection(devIdx))
                return;

            NetImpressCanStart[devIdx] = false;
            NetImpressStates[devIdx] = NetImpressState.Initialize;
        }

        /// <summary>
        /// A State machine with all NetImpress required Tasks.
        /// </summary>
        /// <param name="devIdx"></param>
        /// <param name="modelReader"></param>
        /// <param name="dialogService"></param>
        private void NetImpressTasks(int devIdx, ITEModelDataProvider modelReader, ITestExecDialogService? dialogService)
        {
            // Initialize flags
            NetImpressCanStart[devIdx] = false;

            // Runs one device's state machine. An invalid device still signals the barrier, so it
            // is counted toward the release of the other tasks, and it then leaves its flag false.
            if (!ValidateCollection(devIdx))
            {
                _cde?.Signal();
                return;
            }

            // Get current script
            var currentScript = modelReader.GetCurrentModel();
            // A script Id that differs from the one recorded at the last update forces a model
            // change. On the first update CurrentScript is null, and the stored state is used as
            // it is.
            if (CurrentScript != null && CurrentScript.Id != currentScript?.Id)
            {
                NetImpressStates[devIdx] = NetImpressState.ChangeModel;
            }

            // Sync task, wait all tasks to the same point
            if (_cde != null)
            {
                // Every task makes the comparison above before this barrier, and CurrentScript is
                // written only after it, so no task compares against a script that another task
                // has already stored.
                _cde.Signal();
                _cde.Wait();
            }

            CurrentScript = currentScript;

            // A single budget of three retries is shared by buffer mismatches and exceptions in
            // this call.
            var retries = 3;
            var settings = SettingsManager.Instance.GetNode<YokogawaSettings>(YokogawaSettings.Node);
            while (true)
            {
                try
                {

                    // The loop ends only when Ready returns, or when Error returns with no retries
                    // left. A typical first run goes Initialize, CreateModel or LoadModel,
                    // LoadBuffer, VerifyBuffer, Ready.
                    switch (NetImpressStates[devIdx])
                    {
                        // Request the state: Initialize
                        // Request the state: ChangeModel
                        case NetImpressState.Initialize:
                        case NetImpressState.ChangeModel:
                            {
                                Log.Information("{Initializing} Net Impress #{Idx}", Resource.Initializing, devIdx + 1);
                                // Update model list at Net Impress
                                DevCollection[devIdx].UpdateModelList();

                                // THe initialisation state, determine if the device model needs to be changed.
                                if (!DevCollection[devIdx].ModelExists(currentScript.Name))
                                {
                                    // A model missing from the device's list is first built from
                                    // the configured files and then selected.
                                    NetImpressStates[devIdx] = NetImpressState.CreateModel;
                                }
                                else
                                {
                                    NetImpressStates[devIdx] = NetImpressState.LoadModel;
                                }
                            }
                            break;
                        // Request the state: CreateModel
                        case NetImpressState.CreateModel:
                            {
                                Log.Information("{Creating} {Model} {At} Net Impress #{Idx}", Resource.Creating, Resource.Model, Resource.At, devIdx + 1);
                                this.CreateModel(devIdx, modelReader);
                                NetImpressStates[devIdx] = NetImpressState.LoadModel;
                            }
                            break;
                        // Request the state: LoadModel
                        case NetImpressState.LoadModel:
                            {
                                Log.Information("{Loading} {Model} {At} Net Impress #{Idx}", Resource.Loading, Resource.Model, Resource.At, devIdx + 1);
                                this.LoadModel(devIdx, modelReader);
                                NetImpressStates[devIdx] = NetImpressState.LoadBuffer;
                            }
                            break;
                        // Request the state: LoadBuffer
                        case NetImpressState.LoadBuffer:
                            {
                                // With srec loading skipped, the buffer is neither loaded nor
                                // verified, and the device goes straight to Ready.
                                if (settings.NetImpressSkipSrecLoading)
                                {
                                    Log.Warning("NetImpress [{IDx}] srec loading skipped", devIdx);
                                    NetImpressStates[devIdx] = NetImpressState.Ready;
                                    break;
                                }
                                Log.Information("{Loading} buffer {At} Net Impress #{Idx}", Resource.Loading, Resource.At, devIdx + 1);

                                this.LoadBuffer(devIdx, modelReader);
                                NetImpressStates[devIdx] = NetImpressState.VerifyBuffer;
                            }
                            break;
                        // Request the state: Verify
                        case NetImpressState.VerifyBuffer:
                            {
                                Log.Information("{Verifying} buffer {At} Net Impress #{Idx}", Resource.Verifying, Resource.At, devIdx + 1);

                                // Each mismatch reloads the buffer while retries remain. With the
                                // budget untouched, up to four verifications run before Error, and
                                // Error then returns because the budget has dropped below zero.
                                if (this.VerifyBuffer(devIdx, modelReader))
                                {
                                    NetImpressStates[devIdx] = NetImpressState.Ready;
                                }
                                else
                                {
                                    if (retries-- > 0)
                                    {
                                        NetImpressStates[devIdx] = NetImpressState.LoadBuffer;
                                    }
                                    else
                                    {
                                        NetImpressStates[devIdx] = NetImpressState.Error;
                                    }
                                }
                            }
                            break;
                        case NetImpressState.Ready:
                            {
                                Log.Information("Net Impress #{Idx} {ReadyToRun}", devIdx + 1, Resource.ReadyToRun.ToLower());
                                // With per-run verification, the stored state becomes
                                // VerifyBuffer, so the next update recomputes the sums instead of
                                // stopping at Ready.
                                if (settings.NetImpressBufferVerificationPerRun)
                                {
                                    NetImpressStates[devIdx] = NetImpressState.VerifyBuffer;
                                }
                                NetImpressCanStart[devIdx] = true;
                                return;
                            }
                        case NetImpressState.Error:
                            {
                                // A "no" from the user ends the run as if no retries were left.
                                if (dialogService != null && !dialogService.AskUser("Yokogawa Error", $"Error {Resource.In} Net Impress #{devIdx + 1}. {Resource.AskRetry}"))
                                    retries = 0;


                                // Initialize the programmers now while retries remain, else at
                                // the next update.
                                NetImpressStates[devIdx] = NetImpressState.Initialize;
                                // While retries remain, the loop restarts this device from
                                // Initialize within the same call.
                                if (retries <= 0)
                                {
                                    return;
                                }
                                break;
                            }
                    }

                }
                catch (Exception e)
                {
                    // Each exception spends one retry and routes through Error, and it is rethrown
                    // only when the budget was already zero.
                    NetImpressStates[devIdx] = NetImpressState.Error;
                    Log.Error(e, "Net Impress #{Idx} error", devIdx + 1);
                    if (retries-- == 0) throw;
                }
            }
        }
    }
}
