/*
 * Reads this Windows machine into one InventorySnapshot: every Win32_PnPEntity as a DeviceInfo,
 * joined by device ID with its Win32_PnPSignedDriver row, its health taken from the cfgmgr32
 * device node, and the computer's maker, processors, boards, BIOS, firmware type and local print
 * queues. A part other than the device list that can't be read becomes a warning and stays empty.
 */
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using MyDriverInstaller.Core;

namespace MyDriverInstaller.Hardware;

public sealed class WindowsHardwareInventory : IHardwareInventory
{
    private const uint CR_SUCCESS = 0;
    private const uint DN_HAS_PROBLEM = 0x400;
    private const uint CM_PROB_NOT_CONFIGURED = 1;
    private const uint CM_PROB_DISABLED = 22;
    private const uint CM_PROB_FAILED_INSTALL = 28;

    /// <summary>
    /// Runs off the UI thread; the token is checked between queries.
    /// </summary>
    public Task<InventorySnapshot> ScanAsync(CancellationToken cancellationToken)
        => Task.Run(() => Scan(cancellationToken), cancellationToken);

    private static InventorySnapshot Scan(CancellationToken token)
    {
        var warnings = new List<string>();
        var drivers = new Dictionary<string, ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var driver in Read(warnings, "os drivers instalados", () => Query("SELECT DeviceID, DriverProviderName, DriverVersion, DriverDate, InfName FROM Win32_PnPSignedDriver", row => row), []))
            if (driver["DeviceID"] is string id)
                drivers.TryAdd(id, driver);
        token.ThrowIfCancellationRequested();
        // The device list has no fallback: when it can't be read the scan fails.
        var devices = Query("SELECT PNPDeviceID, Name, Manufacturer, PNPClass, ClassGuid, HardwareID, CompatibleID FROM Win32_PnPEntity", entity => Device(entity, drivers));
        token.ThrowIfCancellationRequested();

        var system = Read(warnings, "o fabricante e o modelo do computador", () => Query("SELECT Manufacturer, Model, PCSystemType FROM Win32_ComputerSystem", row => row).FirstOrDefault(), null);
        token.ThrowIfCancellationRequested();
        var processors = Read(warnings, "os processadores", () => Query("SELECT Name FROM Win32_Processor", row => Text(row, "Name")), []);
        token.ThrowIfCancellationRequested();
        var baseboards = Read(warnings, "as placas-mãe", () => Query("SELECT Manufacturer, Product FROM Win32_BaseBoard", row => new BaseboardInfo(Text(row, "Manufacturer"), Text(row, "Product"))), []);
        token.ThrowIfCancellationRequested();
        var bios = Read(warnings, "o BIOS", () => Query("SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS", row => new BiosInfo(Text(row, "Manufacturer"), Text(row, "SMBIOSBIOSVersion"))), []);
        token.ThrowIfCancellationRequested();
        var firmware = Read(warnings, "o tipo de firmware", FirmwareType, "");
        token.ThrowIfCancellationRequested();
        var printers = Read(warnings, "as filas de impressão", () => Query("SELECT Name, Local FROM Win32_Printer", row => row["Local"] is true ? Text(row, "Name") : null).OfType<string>().ToList(), []);
        token.ThrowIfCancellationRequested();

        var computer = new ComputerInfo(system is null ? "" : Text(system, "Manufacturer"), system is null ? "" : Text(system, "Model"), processors, baseboards, bios, firmware, printers)
        {
            PcSystemType = system?["PCSystemType"] is ushort type ? type : null
        };
        return new InventorySnapshot(1, DateTimeOffset.UtcNow, Environment.OSVersion.Version.Build.ToString(), RuntimeInformation.OSArchitecture.ToString(), computer, devices, warnings);
    }

    private static DeviceInfo Device(ManagementBaseObject entity, Dictionary<string, ManagementBaseObject> drivers)
    {
        string instanceId = entity["PNPDeviceID"] as string ?? "";
        string? name = entity["Name"] as string;
        string? pnpClass = entity["PNPClass"] as string;
        drivers.TryGetValue(instanceId, out var driver);
        var (health, problemCode, statusFlags) = NodeHealth(instanceId);
        return new DeviceInfo(
            instanceId,
            string.IsNullOrWhiteSpace(name) ? instanceId : name,
            entity["Manufacturer"] as string,
            pnpClass,
            Guid.TryParse(entity["ClassGuid"] as string, out Guid classGuid) ? classGuid : Guid.Empty,
            Category(pnpClass),
            entity["HardwareID"] as string[] ?? [],
            entity["CompatibleID"] as string[] ?? [],
            health,
            problemCode,
            statusFlags,
            driver?["DriverProviderName"] as string,
            driver?["DriverVersion"] as string,
            driver?["DriverDate"] is string date ? ManagementDateTimeConverter.ToDateTime(date).ToUniversalTime() : null,
            driver?["InfName"] as string);
    }

    /// <summary>
    /// Short Portuguese label for a PNP class; UtilityCatalog picks graphics adapters by "Vídeo".
    /// </summary>
    internal static string Category(string? pnpClass) => pnpClass switch
    {
        "Display" => "Vídeo",
        "Net" => "Rede",
        "MEDIA" or "AudioEndpoint" => "Áudio",
        "DiskDrive" or "SCSIAdapter" or "HDC" => "Armazenamento",
        "USB" => "USB",
        "Bluetooth" => "Bluetooth",
        "Keyboard" or "Mouse" or "HIDClass" => "Entrada",
        "Printer" or "PrintQueue" => "Impressão",
        "Camera" or "Image" => "Câmera",
        "Monitor" => "Monitor",
        _ => "Outros"
    };

    /// <summary>
    /// Sorts a device node by the result of the two cfgmgr32 calls and the status and problem
    /// they returned; a failed call leaves the state Unknown with no flags or code.
    /// </summary>
    internal static (DeviceHealth Health, uint? ProblemCode, uint? StatusFlags) Health(uint result, uint status, uint problem)
    {
        if (result != CR_SUCCESS) return (DeviceHealth.Unknown, null, null);
        if ((status & DN_HAS_PROBLEM) == 0) return (DeviceHealth.NoProblemReported, null, status);
        return (problem switch
        {
            CM_PROB_DISABLED => DeviceHealth.Disabled,
            CM_PROB_FAILED_INSTALL or CM_PROB_NOT_CONFIGURED => DeviceHealth.MissingDriver,
            _ => DeviceHealth.Problem
        }, problem, status);
    }

    private static (DeviceHealth Health, uint? ProblemCode, uint? StatusFlags) NodeHealth(string instanceId)
    {
        uint status = 0, problem = 0;
        uint result = CM_Locate_DevNodeW(out uint devInst, instanceId, 0);
        if (result == CR_SUCCESS)
            result = CM_Get_DevNode_Status(out status, out problem, devInst, 0);
        return Health(result, status, problem);
    }

    /// <summary>
    /// PEFirmwareType is 1 on BIOS and 2 on UEFI machines; anything else is left empty.
    /// </summary>
    private static string FirmwareType()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control");
        return key?.GetValue("PEFirmwareType") switch
        {
            2 => "UEFI",
            1 => "BIOS",
            _ => ""
        };
    }

    private static List<T> Query<T>(string wql, Func<ManagementBaseObject, T> read)
    {
        using var searcher = new ManagementObjectSearcher(wql);
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>().Select(read).ToList();
    }

    /// <summary>
    /// Reads one optional part; when it fails, a warning names the part and the fallback is used.
    /// </summary>
    private static T Read<T>(List<string> warnings, string part, Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch (Exception exception) when (exception is ManagementException or COMException or UnauthorizedAccessException)
        {
            warnings.Add($"Não foi possível ler {part}: {exception.Message}");
            return fallback;
        }
    }

    private static string Text(ManagementBaseObject row, string property) => (row[property] as string)?.Trim() ?? "";

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);
}
