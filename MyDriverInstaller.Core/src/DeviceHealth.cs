/*
 * Sorts each device into one coarse health state, stored in DeviceInfo.Health.
 */
namespace MyDriverInstaller.Core;

public enum DeviceHealth
{
    /// <summary>
    /// Zero, so a default DeviceHealth value reads as Unknown rather than a real state.
    /// </summary>
    Unknown = 0,
    /// <summary>Has a valid status; no configuration problem reported.</summary>
    NoProblemReported,
    /// <summary>Device has no driver bound (likely an unknown/phantom entry).</summary>
    MissingDriver,
    /// <summary>Device is present but disabled.</summary>
    Disabled,
    /// <summary>Device is reporting a configuration problem.</summary>
    Problem,
}
