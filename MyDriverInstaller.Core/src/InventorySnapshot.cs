/*
 * Immutable records describe one captured snapshot, nesting computer details alongside the device
 * list and warnings.
 */
namespace MyDriverInstaller.Core;

public record InventorySnapshot(int SchemaVersion, DateTimeOffset CapturedAtUtc, string WindowsVersion, string Architecture, ComputerInfo Computer, IReadOnlyList<DeviceInfo> Devices, IReadOnlyList<string> Warnings);

public record ComputerInfo(string Manufacturer, string Model, IReadOnlyList<string> Processors, IReadOnlyList<BaseboardInfo> Baseboards, IReadOnlyList<BiosInfo> Bios, string FirmwareType, IReadOnlyList<string> Printers)
{
    /// <summary>
    /// Settable only through an object initializer, not the positional constructor, so it stays
    /// null unless a value is supplied.
    /// </summary>
    public ushort? PcSystemType { get; init; }
}

public record BaseboardInfo(string Manufacturer, string Model);

public record BiosInfo(string Manufacturer, string Version);
