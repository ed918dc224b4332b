/*
 * Contract for an asynchronous, cancellable scan that returns one device snapshot.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MyDriverInstaller.Core;

/// <summary>
/// Enumerates the hardware present on this machine.
/// </summary>
public interface IHardwareInventory
{
    /// <summary>
    /// Callers must pass a token; CancellationToken.None scans without cancellation.
    /// </summary>
    Task<InventorySnapshot> ScanAsync(CancellationToken cancellationToken);
}
