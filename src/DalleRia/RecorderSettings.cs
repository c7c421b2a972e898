using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace DalleRia;

/// <summary>
/// The recorder's settings. The recordings folder and the wake option persist in one JSON file in
/// the program's own folder under the user's application data; setting a value saves it.
/// </summary>
public static class RecorderSettings
{
    private const string ProgramName = "VelneRia Recorder";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static readonly object Gate = new();
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProgramName, "settings.json");
    private static readonly string DefaultRecordingsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), ProgramName);
    private static readonly Stored Values = Load();

    /// <summary>How much earlier than the programme a recording starts.</summary>
    public static TimeSpan MarginBefore => TimeSpan.FromMinutes(2);

    /// <summary>How much later than the programme a recording ends.</summary>
    public static TimeSpan MarginAfter => TimeSpan.FromMinutes(10);

    public static string RecordingsFolder
    {
        get { lock (Gate) return Values.RecordingsFolder ?? DefaultRecordingsFolder; }
        set { lock (Gate) { Values.RecordingsFolder = value; Save(); } }
    }

    public static bool WakeEnabled
    {
        get { lock (Gate) return Values.WakeEnabled; }
        set { lock (Gate) { Values.WakeEnabled = value; Save(); } }
    }

    /// <summary>Whether the current user's Run entry for this program exists.</summary>
    public static bool StartWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ProgramName) is not null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue(ProgramName, $"\"{Environment.ProcessPath}\"");
            else key.DeleteValue(ProgramName, throwOnMissingValue: false);
        }
    }

    /// <summary>The address to enter in the TV app: this PC's LAN IPv4 address, else localhost.</summary>
    public static string LocalAddress
    {
        get
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                // An adapter with a gateway is the LAN; others may be virtual or host-only.
                .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Count > 0)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a));
            return $"http://{address?.ToString() ?? "localhost"}:8642";
        }
    }

    private static Stored Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<Stored>(File.ReadAllText(SettingsPath), Json.FileOptions) ?? new();
        }
        catch { /* unreadable settings fall back to the defaults */ }
        return new();
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Values, Json.FileOptions));
        }
        catch { /* the value still holds for this run */ }
    }

    private sealed class Stored
    {
        [JsonPropertyName("recordingsFolder")] public string? RecordingsFolder { get; set; }
        [JsonPropertyName("wakeEnabled")] public bool WakeEnabled { get; set; }
    }
}
