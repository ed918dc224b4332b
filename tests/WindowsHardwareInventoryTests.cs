using MyDriverInstaller.Core;
using MyDriverInstaller.Hardware;

namespace MyDriverInstaller.Tests;

public class WindowsHardwareInventoryTests
{
    [Fact]
    public void HealthFollowsTheDeviceNodeStatusAndProblem()
    {
        Assert.Equal((DeviceHealth.Unknown, null, null), WindowsHardwareInventory.Health(0x0D, 0x400, 28));
        Assert.Equal((DeviceHealth.NoProblemReported, null, 0x180Au), WindowsHardwareInventory.Health(0, 0x180A, 22));
        Assert.Equal((DeviceHealth.Disabled, 22u, 0x1C00u), WindowsHardwareInventory.Health(0, 0x1C00, 22));
        Assert.Equal((DeviceHealth.MissingDriver, 28u, 0x400u), WindowsHardwareInventory.Health(0, 0x400, 28));
        Assert.Equal((DeviceHealth.MissingDriver, 1u, 0x400u), WindowsHardwareInventory.Health(0, 0x400, 1));
        Assert.Equal((DeviceHealth.Problem, 10u, 0x400u), WindowsHardwareInventory.Health(0, 0x400, 10));
    }

    [Fact]
    public void CategoryNamesDisplayAdaptersVideoAndTheRestOthers()
    {
        Assert.Equal("Vídeo", WindowsHardwareInventory.Category("Display"));
        Assert.Equal("Outros", WindowsHardwareInventory.Category("SoftwareDevice"));
        Assert.Equal("Outros", WindowsHardwareInventory.Category(null));
    }
}
