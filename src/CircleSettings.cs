using System.Globalization;

namespace EvraNix.Automation.ProgramModel;

/// <summary>A circle growth's own shape — not the weld's.</summary>
public readonly record struct CircleSettings(bool OrbitEnabled, double OrbitSegmentSweepDeg)
{
    /// <summary>
    /// Orbit is off by default, with a 2° segment sweep. From also falls back to this sweep.
    /// </summary>
    public static CircleSettings Default { get; } = new(false, CircleGeometry.DefaultOrbitSegmentSweepDeg);

    public const string OrbitEnabledKey = "Circle:OrbitEnabled";
    public const string SegmentSweepKey = "Circle:SegmentSweepDeg";

    /// <summary>Missing or malformed fields keep their own default.</summary>
    public static CircleSettings From(string? orbitEnabled, string? segmentSweepDeg)
    {
        // Only a parseable "true" enables orbit. Null, malformed text or "false" all leave it off.
        var orbit = bool.TryParse(orbitEnabled, out var o) && o;
        // The sweep is parsed with the invariant culture, so "1.5" reads the same on every locale.
        // A value at or below 0, above 360, or NaN falls back to the default. For example, "0"
        // gives 2 and "360" stays 360.
        var sweep = double.TryParse(segmentSweepDeg, NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
                    && s > 0 && s <= CircleGeometry.CoarsestSegmentSweepDeg
            ? s
            : Default.OrbitSegmentSweepDeg;
        return new CircleSettings(orbit, sweep);
    }
}

/// <summary>A run's circle shape, carried to every scope as its own per-run port.</summary>
public static class CircleSettingsPort
{
    public const string Prefix = "rw.run.circle.";

    /// <summary>One run's circle shape; N concurrent setups must never overwrite a shared singleton.</summary>
    public static string Name(RunId runId) => Prefix + runId;
}
