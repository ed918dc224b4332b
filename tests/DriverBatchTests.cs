using MyDriverInstaller.App;
using MyDriverInstaller.Core;

namespace MyDriverInstaller.Tests;

public class DriverBatchTests
{
    static InventorySnapshot Snapshot(ComputerInfo computer, params DeviceInfo[] devices)
        => new(1, DateTimeOffset.UtcNow, "26100", "X64", computer, devices, []);

    static ComputerInfo Computer(string maker, string boardMaker)
        => new(maker, "Model 1", [], [new BaseboardInfo(boardMaker, "B650")], [], "UEFI", []);

    static DeviceInfo Video(string instanceId, string name, string hardwareId)
        => new(instanceId, name, null, "Display", Guid.Empty, "Vídeo", [hardwareId], [], DeviceHealth.NoProblemReported, null, null, null, null, null, null);

    [Fact]
    public void FindMergesComputerAndBoardLinksWithTheSameUrl()
    {
        var links = UtilityCatalog.Find(Snapshot(Computer("Micro-Star International Co., Ltd.", "MSI")));

        var link = Assert.Single(links);
        Assert.Equal("MSI Center", link.Name);
        Assert.Equal("https://www.msi.com/Landing/MSI-Center", link.Url.AbsoluteUri);
        Assert.Equal("Computador · Micro-Star International Co., Ltd. Model 1 • Placa-mãe · MSI B650", link.Hardware);
    }

    [Fact]
    public void FindMatchesGpusByVendorIdAndNamesEachOnce()
    {
        var links = UtilityCatalog.Find(Snapshot(Computer("", ""),
            Video(@"PCI\1", "NVIDIA GeForce RTX 4060", @"PCI\VEN_10DE&DEV_2882"),
            Video(@"PCI\2", "NVIDIA GeForce RTX 4060", @"PCI\VEN_10DE&DEV_2882")));

        var link = Assert.Single(links);
        Assert.Equal("NVIDIA App", link.Name);
        Assert.Equal("Vídeo · NVIDIA GeForce RTX 4060", link.Hardware);
    }

    [Fact]
    public void FindSkipsBoardsOfLaptopsAndMatchesWholeMakerNames()
    {
        var laptop = Computer("", "ASUSTeK COMPUTER INC.") with { PcSystemType = 2 };
        Assert.Empty(UtilityCatalog.Find(Snapshot(laptop)));
        Assert.Single(UtilityCatalog.Find(Snapshot(laptop with { PcSystemType = null })));

        Assert.Empty(UtilityCatalog.Find(Snapshot(Computer("HPE", ""))));
    }

    [Fact]
    public void MetadataShowsAnUnknownVersionAsADash()
    {
        Assert.Equal("7zip.7zip · — · winget", new Package("7-Zip", "7zip.7zip", "unknown", "winget").Metadata);
        Assert.Equal("7zip.7zip · 24.09 · winget", new Package("7-Zip", "7zip.7zip", "24.09", "winget").Metadata);
    }
}
