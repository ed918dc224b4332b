/*
 * Immutable record describing one device: its identity, hardware and compatible IDs, class,
 * health, problem status and installed driver details, compared by value.
 */
using System;
using System.Collections.Generic;

namespace MyDriverInstaller.Core;

/// <summary>
/// Value equality compares the two ID lists by their own Equals, not element by element.
/// </summary>
public record DeviceInfo(
    string InstanceId,
    string Name,
    string? Manufacturer,
    string? DeviceClass,
    Guid ClassGuid,
    string? Category,
    IReadOnlyList<string> HardwareIds,
    IReadOnlyList<string> CompatibleIds,
    DeviceHealth Health,
    uint? ProblemCode,
    uint? StatusFlags,
    string? DriverProvider,
    string? DriverVersion,
    DateTime? DriverDateUtc,
    string? DriverInf);
