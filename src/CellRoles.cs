using System;
using System.Collections.Concurrent;
using MotionDevices = RocketWelder.SDK.Devices.Motion;
using SdkRuntime = RocketWelder.SDK.Runtime;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// The one place the two role vocabularies meet: the untyped device slot graph keys devices by role
/// name, and the program model tells roles apart by marker, e.g.
/// <c>Run(__run, Positioner.Tilt)</c>. A new marker kind means a new <see cref="MotionDevices.MotionDeviceKind"/> member, and
/// <see cref="RoleFor"/> throws for it until the mapping exists.
/// </summary>
public static class CellRoles
{
    /// <summary>
    /// Role of the marker interface <paramref name="interfaceType"/> (an <c>IPositioner</c>):
    /// the name without one leading 'I', decapitalized, e.g. <c>"positioner"</c>.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="interfaceType"/> is null, empty or whitespace.</exception>
    public static string RoleOf(string interfaceType)
    {
        // A null or blank name throws here, before indexing the first character.
        ArgumentException.ThrowIfNullOrWhiteSpace(interfaceType);
        var stem = interfaceType.Length > 1 && interfaceType[0] == 'I' && char.IsUpper(interfaceType[1])
            ? interfaceType[1..] : interfaceType;
        return char.ToLowerInvariant(stem[0]) + stem[1..];
    }

    /// <summary>
    /// The slot-graph role a device of <paramref name="kind"/> fulfils: its marker, decapitalized
    /// (<c>Positioner</c> → <c>"positioner"</c>).
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="kind"/> has no marker.</exception>
    public static string RoleFor(MotionDevices.MotionDeviceKind kind) => kind switch
    {
        MotionDevices.MotionDeviceKind.Positioner => RoleOf(nameof(MotionDevices.IPositioner)),
        MotionDevices.MotionDeviceKind.LinearTrack => RoleOf(nameof(MotionDevices.ILinearTrack)),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind,
            "This motion device kind has no cell role. Add its marker interface to CellRoles.RoleFor."),
    };

    /// <summary>
    /// The kind fulfilled by slot-graph role <paramref name="role"/>, <c>false</c> when no marker kind
    /// is that role (an untyped slot). The ONE place role→kind resolves — <see cref="Resolve"/> reads it
    /// before its switch.
    /// </summary>
    public static bool TryKindOf(string role, out MotionDevices.MotionDeviceKind kind)
    {
        // Over the compiled marker vocabulary, so a new kind is covered the moment its SDK member
        // exists.
        foreach (var k in Enum.GetValues<MotionDevices.MotionDeviceKind>())
            if (string.Equals(RoleFor(k), role, StringComparison.Ordinal)) { kind = k; return true; }

        // An empty or unknown role ends here with the default kind, which callers must not use
        // when false is returned.
        kind = default;
        return false;
    }

    /// <summary>
    /// The slot role <paramref name="device"/> fulfils, <c>false</c> for a null device or one whose
    /// kind has no role.
    /// </summary>
    public static bool TryFor(MotionDevices.IMotionDevice device, out string role)
    {
        // Role is set before any return, so the out value is empty whenever false is returned.
        role = "";
        if (device is null) return false;
        // A kind with no role throws in RoleFor; that is turned into false here rather than passed
        // up.
        try { role = RoleFor(device.Kind); return true; }
        catch { role = ""; return false; }
    }

    /// <summary>The device of the kind that fulfils <paramref name="role"/>, <c>null</c> when the role
    /// names no marker kind.</summary>
    public static MotionDevices.IMotionDevice? Resolve(SdkRuntime.IProgramContext ctx, string role)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // A null role is read as empty, which matches no kind and gives null.
        if (!TryKindOf(role ?? "", out var kind)) return null;  // empty/unrecognised
        return kind switch
        {
            MotionDevices.MotionDeviceKind.Positioner => ctx.GetDevice<MotionDevices.IPositioner>(),
            MotionDevices.MotionDeviceKind.LinearTrack => ctx.GetDevice<MotionDevices.ILinearTrack>(),
            _ => null,
        };
    }
}
