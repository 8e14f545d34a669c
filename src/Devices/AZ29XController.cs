/*
 * Wraps a remote programmer object from the AZ29X library in a Device that has connect and
 * disconnect events. Every operation forwards one call to that object. A false result is turned
 * into an InvalidOperationException whose text comes from GetStatus. File transfers first check
 * the extension, and downloads also check that the file exists, before the device is contacted.
 * SetClientProperties must run before Connect, and Connect must succeed before any other call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AZ29X;
using IDEA.CommonModels;
using IDEA.Hardware.Devices;
using Serilog;

namespace YokogawaManager.Devices;

internal class AZ29XController : Device
{
    #region Delegates

    internal delegate void OnConnectedEventHandler(string ip, int port);

    internal event OnConnectedEventHandler OnConnected;

    internal delegate void OnDisconnectedEventHandler(string ip, int port);

    internal event OnDisconnectedEventHandler OnDisconnected;

    #endregion

    /// <summary>
    /// Created in the constructor, and again by Connect after Disconnect sets it to null. Every
    /// device operation below calls through it.
    /// </summary>
    private remote_class10Class az29xController;

    #region Client Properties
    internal string IP { get; private set; }
    internal int Port { get; private set; }
    internal bool WindowState { get; set; }
    public override HardwareDeviceType DeviceType => HardwareDeviceType.yokogawaTM;

    #endregion

    internal AZ29XController()
    {
        az29xController = new remote_class10Class();

        Name = "Yokogawa Net Impress";
        IsConnected = false;
    }

    /// <summary>
    /// Only stores the endpoint, and nothing is contacted until Connect. Port is 4096 when omitted.
    /// </summary>
    internal void SetClientProperties(string ip, int port = 4096)
    {
        IP = ip;
        Port = port;
    }

    internal void Connect()
    {
        const string connectionType = @"E"; //Ethernet Connection

        // Disconnect released the controller, so a reconnect makes a new one.
        az29xController ??= new remote_class10Class();
        // com_check reports failure by returning false rather than throwing, so the result is
        // turned into an exception here. IsConnected and OnConnected change only after a success.
        var result = az29xController.com_check(connectionType, Port, IP);

        if (!result)
            throw new InvalidOperationException($"Application did not connect to AZ29X at {IP}:{Port}.");

        IsConnected = result;
        OnConnected?.Invoke(IP, Port);
    }

    internal void Disconnect()
    {
        // After this, any other call on this instance throws NullReferenceException until Connect
        // makes a new controller.
        az29xController = null;
        IsConnected = false;
        OnDisconnected?.Invoke(IP, Port);
    }

    /// <summary>
    /// A failed status query does not throw. It returns a message that embeds whatever status text
    /// came back, so the error paths below can use it as exception text without failing a second
    /// time.
    /// </summary>
    internal string GetStatus()
    {
        var status = string.Empty;
        //@param status      Response from the remote_controller program
        if (!az29xController.status(ref status))
            return $@"Could not retrieve controller status, operation in progress? {status}";

        return status;
    }

    internal string ReadVersion()
    {
        int impressVersion = 0;
        int modulesVersion = 0;
        int swVersion = 0;

        var result = az29xController.get_ver(ref impressVersion, ref modulesVersion, ref swVersion);

        if (!result)
            throw new InvalidOperationException($@"Cannot retrieve module version. {GetStatus()}");

        // Each raw number is divided by 100, so 1205 is shown as v12.05.
        return $@"Impress v{impressVersion / 100f}, module v{modulesVersion / 100f}, sw v{swVersion / 100f}";
    }

    internal void ShowWindow(bool state)
    {
        az29xController.display_type(state ? "ON" : "OFF");
    }

    /// <summary>
    /// The name is upper-cased before it is sent, matching the upper-case names that ModelExists
    /// looks for in the model list.
    /// </summary>
    internal void YIMCreateModel(string modelName)
    {
        var result = az29xController.create_module(modelName.ToUpper());
        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    /// <summary>
    /// The name is passed as given, without the upper-casing that create and select apply.
    /// </summary>
    internal void YIMDeleteModel(string modelName)
    {
        var result = az29xController.delete_module(modelName);
        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    internal void YIMCopyModel(string newModelName)
    {
        var result = az29xController.copy_module(newModelName);
        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    internal void YIMSelectModel(string modelName)
    {
        var result = az29xController.select_module(modelName.ToUpper());
        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    /// <summary>
    /// Sends select_module2 and then polls for completion. The poll gives up without an error, so
    /// this returns even if the selection never reports success.
    /// </summary>
    internal void YIMSelectModel2(string modelName)
    {
        YIMSelectModel2Start(modelName);
        YIMSelectModel2End();
    }

    private void YIMSelectModel2Start(string modelName)
    {
        var result = az29xController.select_module2(modelName);
        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    /// <summary>
    /// Calls select_status up to 11 times, as tries runs from 10 down to 0, with 100 ms between
    /// calls: about one second in all. Each status is printed to the console, the loop leaves on
    /// the first true result, and it never throws.
    /// </summary>
    private void YIMSelectModel2End()
    {
        string status = string.Empty;
        int tries = 10;
        while (true)
        {
            bool result = az29xController.select_status(ref status);
            Console.WriteLine(@"status: " + status);
            if (result || tries == 0)
                break;

            Thread.Sleep(100);
            tries--;
        }
    }

    /// <summary>
    /// Both local checks run before the device is contacted. The extension test ignores case, so
    /// "model.cm" passes while "model.cm2" fails.
    /// </summary>
    internal void ControlModuleDownload(string filename)
    {
        //Check file
        if (!File.Exists(filename))
            throw new InvalidOperationException(@"File '" + Path.GetFileName(filename) + @"' does not exists in the given path.");

        var ext = Path.GetExtension(filename);

        if (!ext.ToUpper().Equals(@".CM"))
            throw new InvalidOperationException(@"File has incorrect extension. Select a file with .CM extension.");

        var result = az29xController.control_module_download(filename);

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    internal void ParameterModuleDownload(string filename)
    {
        //Check file
        if (!File.Exists(filename))
            throw new InvalidOperationException(@"File '" + Path.GetFileName(filename) + @"' does not exists in the given path.");

        var ext = Path.GetExtension(filename);

        if (!ext.ToUpper().Equals(@".PRM"))
            throw new InvalidOperationException(@"File has incorrect extension. Select a file with .PRM extension.");

        var result = az29xController.parameter_download(filename);

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    /// <summary>
    /// Only the extension is checked here, not whether the file exists.
    /// </summary>
    internal void ParameterModuleUpload(string filename)
    {
        var ext = Path.GetExtension(filename);

        if (!ext.ToUpper().Equals(@".PRM"))
            throw new InvalidOperationException(@"File has incorrect extension. Select a file with .PRM extension.");

        var result = az29xController.parameter_upload(filename);

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    internal void BufferClear()
    {
        var result = az29xController.buffer_clear();

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    internal void BufferBlockStore(int startAddress, int lastAddress, int blockData)
    {
        var result = az29xController.block_store(startAddress, lastAddress, blockData);

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    internal int BufferRequestSum()
    {
        int value = 0;

        var result = az29xController.request_sum(ref value);

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");

        // Only the low byte is kept, so a raw 0x1234 returns 0x34.
        value &= 0xff;

        return value;
    }

    /// <summary>
    /// A false result throws, so when this returns, it returns true.
    /// </summary>
    internal bool BufferVerifyYSMFile()
    {
        var result = az29xController.check_ysm();

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");

        return result;
    }

    /// <summary>
    /// Unlike the other downloads, this extension comparison is exact, case-sensitive and includes
    /// the dot, so ".hex" does not match ".HEX".
    /// </summary>
    internal void FileDownload(string pathfile, string extension)
    {
        //Check file
        if (!File.Exists(pathfile))
            throw new InvalidOperationException(@"File '" + Path.GetFileName(pathfile) + @"' does not exists in the given path.");

        var ext = Path.GetExtension(pathfile);

        if (!ext.Equals(extension))
            throw new InvalidOperationException($@"File has incorrect extension. Select a file with {extension} extension.");

        var result = az29xController.file_download(pathfile);

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    internal void FileUpload(string filename, string extension)
    {
        var ext = Path.GetExtension(filename);

        if (ext != extension)
            throw new InvalidOperationException($@"File has incorrect extension. Select a file with {extension} extension.");

        var result = az29xController.file_upload(filename);

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    internal void DOSFileDownload(string filename)
    {
        if (!File.Exists(filename))
            throw new InvalidOperationException(@"File '" + Path.GetFileName(filename) + @"' does not exists in the given path.");

        var ext = Path.GetExtension(filename);

        if (!ext.ToUpper().Equals(@".BTP"))
            throw new InvalidOperationException(@"File has incorrect extension. Select a file with .BTP extension.");

        var result = az29xController.dosfile_download(filename);

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    internal void DOSFileUpload(string filename)
    {
        var ext = Path.GetExtension(filename);

        if (!ext.ToUpper().Equals(@".BTP"))
            throw new InvalidOperationException(@"File has incorrect extension. Select a file with .BTP extension.");

        var result = az29xController.dosfile_upload(filename);

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    /// <summary>
    /// Lists the *.YIM entries at the root of the device's storage. The reply is one '/'-separated
    /// string with empty pieces dropped, so "A.YIM/B.YIM/" becomes [A.YIM, B.YIM]. A failed call or
    /// an empty reply throws.
    /// </summary>
    internal List<string> GetModelList()
    {
        var fileList = string.Empty;
        var result = az29xController.folder_file_get(@":\", @"*.YIM", ref fileList);

        if (!result || string.IsNullOrEmpty(fileList))
            throw new InvalidOperationException(GetStatus() ?? "");

        var list = fileList.Split('/').Where(s => !string.IsNullOrEmpty(s)).ToList();
        if (list == null)
            throw new InvalidOperationException(@"Cannot retrieve model list. Response from controller was null or empty.");

        return list;
    }

    /// <summary>
    /// Looks for the upper-cased name plus ".YIM", so "abc" is found as "ABC.YIM". Each call
    /// queries the device again.
    /// </summary>
    internal bool ModelExists(string file)
    {
        return GetModelList().Contains(file.ToUpper() + @".YIM");
    }

    internal void DeviceCopy()
    {
        var result = az29xController.copy();

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    /// <summary>
    /// Returns the raw result with no exception, so false covers both a device that is not blank
    /// and a failed call.
    /// </summary>
    internal bool DeviceIsBlank()
    {
        return az29xController.blank();
    }

    internal void DeviceErase()
    {
        var result = az29xController.device_erase();

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
    }

    /// <summary>
    /// The upper byte of status holds the program checksum, so 0xAB00 returns 0xAB.
    /// </summary>
    internal int DeviceProgram()
    {
        int status = 0;
        var result = az29xController.program(ref status);

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");
        //Program checksum, reference to 16-bit data which will get program checksum data  Upper 8 bits: program checksum,  Lower 8 bits: undefined.
        return (status & 0xff00) >> 8;
    }

    internal int DeviceRead()
    {
        int value = 0;

        var result = az29xController.read(ref value);

        if (!result)
            throw new InvalidOperationException(GetStatus() ?? "");

        return value;
    }

    /// <summary>
    /// Programs and reads back in one call. In value, the upper byte is the program checksum and
    /// the lower byte is the read checksum. A value of 0x5A5A passes and the whole 0x5A5A is
    /// returned, not only the checksum. A value of 0x5A3C throws, with both bytes in the message.
    /// </summary>
    internal int DeviceEPR()
    {
        Log.Debug(@"Starting device EPR in {IP}:{Port}", IP, Port);

        int value = 0;

        //Execute ECL Programing and Read operation.
        var result = az29xController.epr(ref value);

        //Return False Condition
        if (!result)
        {
            Log.Error(@"Cannot EPR device in {IP}:{Port}, getting status...", IP, Port);
            throw new InvalidOperationException(GetStatus() ?? "");
        }

        //Acquire Program checksum /  Read checksum respectively from value.
        byte prog_csum = (byte)((value & 0xFF00) >> 8); //Program Checksum
        byte read_csum = (byte)(value & 0xFF);          //Read Checksum

        if (prog_csum != read_csum)
            throw new InvalidOperationException($"Error programming device. Prog checksum: 0x{prog_csum:X2}, read checksum: 0x{read_csum:X2}");

        return value;
    }
}
