using System.Collections.Generic;
using EvraNix.Drawing;

namespace EvraNix.Automation.ProgramModel;

/// <summary>A taught point, named the way the program references it: var, name, index, id, and
/// the configuration-corrected pose.</summary>
public readonly record struct TaughtPointSeed(string Var, string Name, int Index, string Id, Pose3<double> Pose)
{
    /// <summary>The seed's pose name → its axes, for the tables the resolver and the adapt mirror
    /// read. A later seed with the same name replaces an earlier one.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<TaughtAxisSample>> AxisTable(
        IReadOnlyList<TaughtPointSeed> points)
    {
        // Matching is ordinal and case-sensitive. On a duplicate name the later seed wins, and an
        // empty list gives an empty table.
        var table = new Dictionary<string, IReadOnlyList<TaughtAxisSample>>(StringComparer.Ordinal);
        foreach (var point in points)
            table[point.Name] = point.Axes;
        return table;
    }

    /// <summary>The program's pose name → taught pose table, for the resolver's pose overlay — the
    /// configuration-corrected position, never a raw joint-to-world projection.</summary>
    public static IReadOnlyDictionary<string, Pose3<double>> Table(IReadOnlyList<TaughtPointSeed> points)
    {
        // As in AxisTable, the last seed with a given name wins, so a duplicate name silently
        // drops the earlier pose.
        var table = new Dictionary<string, Pose3<double>>(StringComparer.Ordinal);
        foreach (var point in points)
            table[point.Name] = point.Pose;
        return table;
    }

    /// <summary>The measured joints a taught frame arrived with. Empty off a rig that reports none.</summary>
    public IReadOnlyList<TaughtAxisSample> Axes { get; init; } = System.Array.Empty<TaughtAxisSample>();
}
