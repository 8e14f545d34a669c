/*
 * A public front for the controller: each device operation forwards to it, while this class keeps
 * a cached model list and the name of the selected model. The controller's connect and disconnect
 * events set IsConnected here and are then raised again to this class's own subscribers. Connect
 * or BeginConnect must run before any model lookup, because Models stays null until
 * UpdateModelList fills it and ModelExists reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IDEA.CommonModels;
using IDEA.Hardware.Devices;
using Serilog;

namespace YokogawaManager.Devices;

public class YokogawaProgrammer : Device
{
    #region Delegates

    internal delegate void OnConnectedEventHandler(string ip, int port);

    internal event OnConnectedEventHandler OnConnected;

    internal delegate void OnDisconnectedEventHandler(string ip, int port);

    internal event OnDisconnectedEventHandler OnDisconnected;

    #endregion

    private readonly AZ29XController az29x;
    /// <summary>
    /// Holds the thread from the latest BeginConnect. A new thread is made on every call.
    /// </summary>
    private Thread ConnectThread;

    #region Client Properties

    public string IP { get; private set; }
    public int Port { get; private set; }
    /// <summary>
    /// Filled only by UpdateModelList. It holds file names such as "ABC.YIM", not bare model names.
    /// </summary>
    public List<string> Models { get; set; }
    public string CurrentModel { get; private set; }
    public override HardwareDeviceType DeviceType => HardwareDeviceType.yokogawaTM;

    #endregion

    public YokogawaProgrammer()
    {
        az29x = new AZ29XController();
        az29x.OnConnected += OnYokogawaConnected;
        az29x.OnDisconnected += OnYokogawaDisconnected;

        CurrentModel = @"No model selected";
    }

    public void SetClientProperties(string ip, int port = 4096)
    {
        IP = ip;
        Port = port;
        az29x.SetClientProperties(ip, port);
    }

    private void OnYokogawaConnected(string ip, int port)
    {
        IsConnected = true;
        OnConnected?.Invoke(ip, port);
    }

    private void OnYokogawaDisconnected(string ip, int port)
    {
        IsConnected = false;
        OnDisconnected?.Invoke(ip, port);
    }

    /// <summary>
    /// If connecting throws, the exception propagates and the model list is not read.
    /// </summary>
    public void Connect()
    {
        az29x.Connect();
        UpdateModelList();
    }

    /// <summary>
    /// Returns at once. Success is reported only through OnConnected, and a failure is only logged.
    /// </summary>
    public void BeginConnect()
    {
        ConnectThread = new(() => ConnectionThread());
        ConnectThread.Start();
    }

    private void ConnectionThread()
    {
        try
        {
            Connect();
        }
        catch (Exception e)
        {
            Log.Error(e, @"Yokogawa Connect() ex");
        }
    }

    public void Disconnect()
    {
        az29x.Disconnect();
    }

    public string GetStatus()
    {
        Log.Debug(@"Getting status from {IP}:{Port}", IP, Port);
        return az29x.GetStatus();
    }

    public string ReadVersion()
    {
        return az29x.ReadVersion();
    }

    public void ShowWindow(bool state)
    {
        az29x.ShowWindow(state);
    }

    /// <summary>
    /// The steps run in this order: create, select, refresh the list, download the .CM, .BTP and
    /// .PRM files, then select again. A failing step throws and leaves CurrentModel unchanged. An
    /// existing model returns without error and without any file checks.
    /// </summary>
    public void CreateModel(string modelName, string CMpath, string BTPpath, string PRMpath)
    {
        //Safety check: leave if model already exists
        if (ModelExists(modelName))
            return;

        az29x.YIMCreateModel(modelName);

        az29x.YIMSelectModel(modelName);

        //Read model list again to refresh members
        UpdateModelList();

        az29x.ControlModuleDownload(CMpath);

        az29x.DOSFileDownload(BTPpath);

        az29x.ParameterModuleDownload(PRMpath);

        //Select the newly created model
        az29x.YIMSelectModel(modelName);

        CurrentModel = modelName;
    }

    public void DeleteModel(string modelName)
    {
        if (!ModelExists(modelName))
            return;

        az29x.YIMDeleteModel(modelName);

        //Read model list again to refresh members
        UpdateModelList();

        // The selection is cleared only when the stored name matches exactly.
        if (CurrentModel == modelName)
            CurrentModel = "No model selected";
    }

    public void SelectModel(string modelName)
    {
        if (!ModelExists(modelName))
            throw new Exception($"Model '{modelName}' does not exists.");

        az29x.YIMSelectModel(modelName);
        CurrentModel = modelName;
    }

    /// <summary>
    /// The file's own extension is passed in, so FileDownload's extension check always passes here
    /// and only its existence check can fail.
    /// </summary>
    public void LoadHexFile(string pathfile)
    {
        az29x.FileDownload(pathfile, Path.GetExtension(pathfile));
    }

    /// <summary>
    /// Reads the cached list, so a model created elsewhere is not seen until UpdateModelList runs.
    /// </summary>
    public bool ModelExists(string modelName)
    {
        return Models.Contains(modelName.ToUpper() + @".YIM");
    }

    public void UpdateModelList()
    {
        Models = az29x.GetModelList();
    }

    public void LoadControlModule(string CMpath)
    {
        az29x.ControlModuleDownload(CMpath);
    }

    public void LoadParameterModule(string PRMpath)
    {
        az29x.ParameterModuleDownload(PRMpath);
    }

    public void LoadBTPFile(string BTPpath)
    {
        az29x.DOSFileDownload(BTPpath);
    }

    public bool IsDeviceBlank()
    {
        return az29x.DeviceIsBlank();
    }

    public void Erase()
    {
        az29x.DeviceErase();
    }

    public int Program()
    {
        return az29x.DeviceProgram();
    }

    public int Read()
    {
        return az29x.DeviceRead();
    }

    public int EPR()
    {
        return az29x.DeviceEPR();
    }

    public int GetBufferSum()
    {
        return az29x.BufferRequestSum();
    }

    public bool VerifyBuffer()
    {
        return az29x.BufferVerifyYSMFile();
    }
}
