// Stand-in for the Net Impress AZ29X remote controller's COM class (remote_class10Class). No
// programmer, REMOTE program or COM is driven. A unit is a folder <root>/<ip>_<port>, where root is
// the environment variable NETIMPRESS_UNITS, else "units" in the working folder; its models are the
// subfolders NAME.YIM, names upper-cased. Each instance keeps the connected unit, the selected
// model, the status text, the buffer and the target device's memory, and computes every answer
// from them.
namespace AZ29X;

public class remote_class10Class
{
    private const int Version = 100;

    private string? unit;
    private string? model;
    private string statusText = string.Empty;
    private string displayType = "OFF";
    private readonly SortedDictionary<int, byte> buffer = [];
    private Dictionary<int, byte> loadedBuffer = [];
    private List<string> loadedRecords = [];
    // Device memory by address; an address that is absent is erased (0xFF).
    private readonly Dictionary<int, byte> deviceMemory = [];

    private bool Fail(string text)
    {
        statusText = text;
        return false;
    }

    private bool Done(string text)
    {
        statusText = text;
        return true;
    }

    // The unit stores model names upper-cased, whatever case a call gives.
    private string ModelFolder(string name) => Path.Combine(unit!, name.ToUpperInvariant() + ".YIM");

    private int BufferSum => buffer.Values.Sum(b => b);

    private bool CanOperate() =>
        model == null ? Fail("No model is selected.")
        : buffer.Count == 0 ? Fail("The buffer is empty.")
        : true;

    public bool com_check(string connectionType, int port, string ip)
    {
        var root = Environment.GetEnvironmentVariable("NETIMPRESS_UNITS") ?? "units";
        var folder = Path.Combine(root, $"{ip}_{port}");
        if (!Directory.Exists(folder))
            return Fail($"No unit answers at {ip}:{port} ({connectionType}).");

        unit = folder;
        return Done($"Connected to {ip}:{port}.");
    }

    public bool status(ref string text)
    {
        text = statusText;
        return true;
    }

    public bool get_ver(ref int impressVersion, ref int modulesVersion, ref int swVersion)
    {
        impressVersion = modulesVersion = swVersion = Version;
        return true;
    }

    public bool display_type(string state)
    {
        displayType = state;
        return Done($"Display {displayType}.");
    }

    public bool folder_file_get(string folder, string pattern, ref string fileList)
    {
        if (unit == null)
            return Fail("Not connected.");

        var entries = Directory.GetFileSystemEntries(unit, pattern).Select(Path.GetFileName).Order();
        fileList = string.Join("/", entries);
        return fileList.Length > 0 ? Done($"{folder}{pattern}") : Fail($"No entry matches {pattern}.");
    }

    public bool create_module(string name)
    {
        if (unit == null)
            return Fail("Not connected.");
        if (Directory.Exists(ModelFolder(name)))
            return Fail($"Model {name} already exists.");

        Directory.CreateDirectory(ModelFolder(name));
        return Done($"Model {name} created.");
    }

    public bool delete_module(string name)
    {
        if (unit == null || !Directory.Exists(ModelFolder(name)))
            return Fail($"Model {name} not found.");

        if (model == ModelFolder(name))
            model = null;
        Directory.Delete(ModelFolder(name), true);
        return Done($"Model {name} deleted.");
    }

    /// <summary>
    /// Copies the selected model to a new one.
    /// </summary>
    public bool copy_module(string newName)
    {
        if (model == null)
            return Fail("No model is selected.");
        if (!create_module(newName))
            return false;

        foreach (var file in Directory.GetFiles(model))
            File.Copy(file, Path.Combine(ModelFolder(newName), Path.GetFileName(file)));
        return Done($"Model copied to {newName}.");
    }

    public bool select_module(string name)
    {
        if (unit == null || !Directory.Exists(ModelFolder(name)))
            return Fail($"Model {name} not found.");

        model = ModelFolder(name);
        return Done($"Model {name} selected.");
    }

    public bool select_module2(string name) => select_module(name);

    /// <summary>
    /// A selection is done at once here: true when a model is selected.
    /// </summary>
    public bool select_status(ref string text)
    {
        text = statusText;
        return model != null;
    }

    private bool CopyIntoModel(string file)
    {
        if (model == null)
            return Fail("No model is selected.");
        if (!File.Exists(file))
            return Fail($"File {file} not found.");

        File.Copy(file, Path.Combine(model, Path.GetFileName(file)), true);
        return Done($"{Path.GetFileName(file)} downloaded.");
    }

    /// <summary>
    /// Copies the model's file with the target's extension out to the target.
    /// </summary>
    private bool CopyOutOfModel(string file)
    {
        if (model == null)
            return Fail("No model is selected.");

        var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
        var source = Directory.GetFiles(model, "*" + Path.GetExtension(file), options).FirstOrDefault();
        if (source == null)
            return Fail($"The model holds no {Path.GetExtension(file)} file.");

        File.Copy(source, file, true);
        return Done($"{Path.GetFileName(source)} uploaded.");
    }

    public bool control_module_download(string file) => CopyIntoModel(file);

    public bool parameter_download(string file) => CopyIntoModel(file);

    public bool parameter_upload(string file) => CopyOutOfModel(file);

    public bool dosfile_download(string file) => CopyIntoModel(file);

    public bool dosfile_upload(string file) => CopyOutOfModel(file);

    /// <summary>
    /// Loads the data bytes of the S1, S2 and S3 records into the buffer, in place of what it held.
    /// </summary>
    public bool file_download(string file)
    {
        if (!File.Exists(file))
            return Fail($"File {file} not found.");

        var records = new List<string>();
        var data = new SortedDictionary<int, byte>();
        foreach (var line in File.ReadLines(file).Select(l => l.Trim()))
        {
            // S1, S2 and S3 records carry 2-, 3- and 4-byte addresses; other records are passed over.
            var addressLength = line.Length > 1 && line[0] == 'S' ? "123".IndexOf(line[1]) + 2 : 0;
            if (addressLength < 2)
                continue;

            byte[] bytes;
            try
            {
                bytes = Convert.FromHexString(line[2..]);
            }
            catch (FormatException)
            {
                return Fail($"Bad record: {line}");
            }
            if (bytes.Length < addressLength + 2 || bytes[0] != bytes.Length - 1)
                return Fail($"Bad record: {line}");

            var address = bytes[1..(addressLength + 1)].Aggregate(0, (a, b) => (a << 8) | b);
            for (var i = addressLength + 1; i < bytes.Length - 1; i++)
                data[address++] = bytes[i];
            records.Add(line);
        }
        if (data.Count == 0)
            return Fail($"File {file} holds no S1, S2 or S3 data.");

        buffer.Clear();
        foreach (var (address, value) in data)
            buffer[address] = value;
        loadedBuffer = new Dictionary<int, byte>(data);
        loadedRecords = records;
        return Done($"{Path.GetFileName(file)} loaded.");
    }

    public bool file_upload(string file)
    {
        if (loadedRecords.Count == 0)
            return Fail("No file is loaded.");

        File.WriteAllLines(file, loadedRecords);
        return Done($"{Path.GetFileName(file)} written.");
    }

    public bool buffer_clear()
    {
        buffer.Clear();
        return Done("Buffer cleared.");
    }

    public bool block_store(int firstAddress, int lastAddress, int value)
    {
        for (var address = firstAddress; address <= lastAddress; address++)
            buffer[address] = (byte)value;
        return Done("Block stored.");
    }

    public bool request_sum(ref int sum)
    {
        sum = BufferSum;
        return Done($"Sum {sum:X8}.");
    }

    /// <summary>
    /// True when the buffer holds what was loaded, unchanged since.
    /// </summary>
    public bool check_ysm()
    {
        var unchanged = loadedBuffer.Count > 0 && buffer.Count == loadedBuffer.Count
                        && loadedBuffer.All(kv => buffer.TryGetValue(kv.Key, out var b) && b == kv.Value);
        return unchanged ? Done("Buffer matches the loaded file.") : Fail("Buffer does not match the loaded file.");
    }

    public bool blank()
    {
        if (!CanOperate())
            return false;

        var isBlank = deviceMemory.Values.All(b => b == 0xFF);
        statusText = isBlank ? "Device is blank." : "Device is not blank.";
        return isBlank;
    }

    public bool device_erase()
    {
        if (!CanOperate())
            return false;

        deviceMemory.Clear();
        return Done("Erase OK.");
    }

    /// <summary>
    /// Writes the buffer into the device; the program checksum goes in the upper 8 bits.
    /// </summary>
    public bool program(ref int programStatus)
    {
        if (!CanOperate())
            return false;

        foreach (var (address, value) in buffer)
            deviceMemory[address] = value;
        programStatus = (BufferSum & 0xFF) << 8;
        return Done("Program OK.");
    }

    /// <summary>
    /// The checksum of the device's bytes over the buffer's addresses.
    /// </summary>
    public bool read(ref int sum)
    {
        if (!CanOperate())
            return false;

        sum = buffer.Keys.Sum(a => deviceMemory.GetValueOrDefault(a, (byte)0xFF)) & 0xFF;
        return Done("Read OK.");
    }

    /// <summary>
    /// Erase, program and read: the program checksum in bits 8-15, the read checksum in bits 0-7.
    /// </summary>
    public bool epr(ref int value)
    {
        int programStatus = 0, readSum = 0;
        if (!device_erase() || !program(ref programStatus) || !read(ref readSum))
            return false;

        value = programStatus | readSum;
        return Done("EPR OK.");
    }

    /// <summary>
    /// Copies the device's memory into the buffer.
    /// </summary>
    public bool copy()
    {
        if (!CanOperate())
            return false;

        foreach (var (address, value) in deviceMemory)
            buffer[address] = value;
        return Done("Copy OK.");
    }
}
