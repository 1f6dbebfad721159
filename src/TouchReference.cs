using System.Text.Json;
using EvraNix.Drawing;
using RocketWelder.SDK.Devices.Robot;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// A touch-sense block's height reference: the contact <see cref="Z"/> measured from the start
/// (<see cref="StartX"/>, <see cref="StartY"/>) at the given speeds. The Z twin of
/// <see cref="TouchAxisReference"/>, whose gates it uses.
/// </summary>
public sealed record TouchReference(double Z, double StartX, double StartY, Velocity FastSpeed, Velocity FineSpeed)
{
    private TouchAxisReference AlongZ => new(TouchProbeAxis.Z, Z, StartX, StartY, double.NaN, FastSpeed, FineSpeed);

    /// <summary>
    /// Null when the reference exists and still holds: the start lies within 0.5 mm of the
    /// reference's in XY and the speeds are the same; else the operator is told to probe it first.
    /// </summary>
    public static string? Refusal(TouchReference? reference, Pose3<double> start, Velocity fast, Velocity fine, string blockName) =>
        TouchAxisReference.Refusal(reference?.AlongZ, TouchProbeAxis.Z, start, fast, fine, blockName);

    /// <summary>Whether the reference height can be reached from the start: <see cref="TouchAxisReference.GeometryRefusal"/> along Z.</summary>
    public static string? GeometryRefusal(TouchReference? reference, Pose3<double> start, double maxDepthMm, double maxCorrectionMm, double maxRiseMm) =>
        TouchAxisReference.GeometryRefusal(reference?.AlongZ, start, maxDepthMm, maxCorrectionMm, maxRiseMm);

    /// <summary>The lowest Z the probe may search down to: the reference less the correction and 2 mm.</summary>
    public double FloorFor(double maxCorrectionMm) => AlongZ.SearchLimitFor(maxCorrectionMm);

    /// <summary>Whether two speeds are the same profile: the same kind and value.</summary>
    public static bool SameSpeed(Velocity a, Velocity b) => a == b;
}

/// <summary>
/// The reference of one extra start of a plane probe, kept under the block's "extraReferences"
/// by point name: <c>{ "P2": { "z": 10.0, "startX": 40.0, "startY": 5.0, "probedAt": "torch" } }</c>.
/// </summary>
public sealed record TouchExtraReference(double Z, double StartX, double StartY, string? ProbedAt)
{
    /// <summary>Reads the stored extra references; false when the value is malformed.</summary>
    public static bool TryParse(JsonElement value, out IReadOnlyDictionary<string, TouchExtraReference> references)
    {
        var parsed = new Dictionary<string, TouchExtraReference>(StringComparer.Ordinal);
        references = parsed;
        if (value.ValueKind != JsonValueKind.Object)
            return false;
        foreach (var point in value.EnumerateObject())
        {
            var e = point.Value;
            if (e.ValueKind != JsonValueKind.Object
                || !TryNumber(e, "z", out double z) || !TryNumber(e, "startX", out double x) || !TryNumber(e, "startY", out double y))
                return false;
            string? probedAt = null;
            if (e.TryGetProperty("probedAt", out var at))
            {
                if (at.ValueKind != JsonValueKind.String) return false;
                probedAt = at.GetString();
            }
            parsed[point.Name] = new TouchExtraReference(z, x, y, probedAt);
        }
        return true;
    }

    private static bool TryNumber(JsonElement e, string name, out double value)
    {
        value = double.NaN;
        return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out value);
    }

    /// <summary>The height reference of this start, at the block's speeds.</summary>
    public TouchReference ToReference(Velocity fast, Velocity fine) => new(Z, StartX, StartY, fast, fine);

    /// <summary>True when this reference was measured on another probe than the block's own reference.</summary>
    public bool IsFromAnotherProbe(string? referenceProbedAt) =>
        ProbedAt is not null && !string.Equals(ProbedAt, referenceProbedAt, StringComparison.Ordinal);
}
