/*
 * Settings shape for busduct model length data: each model name maps to minimum, fixed and maximum
 * HD lengths in millimetres.
 */
using System;
using System.Collections.Generic;

namespace ObteRo.Models.Routing.Settings;

public sealed class BusductModelInfoSettings
{
    /// <summary>
    /// Model names are looked up case-insensitively, so "ebd" and "EBD" give the same entry.
    /// </summary>
    public Dictionary<string, BusductModelLengthInfo> Models { get; init; }
    = new Dictionary<string, BusductModelLengthInfo>(StringComparer.OrdinalIgnoreCase);
}

public sealed class BusductModelLengthInfo
{
    public double MinHdLengthMm { get; init; }

    public double FixedHdLengthMm { get; init; }

    public double MaxHdLengthMm { get; init; }
}
