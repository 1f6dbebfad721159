using EvraNix.Drawing;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// What each <see cref="TouchProbeAxis"/> means on a pose: which coordinate it reads, which way the
/// tip travels along it, and how it is named to the operator and in the stored values.
/// </summary>
public static class TouchProbeAxes
{
    /// <summary>The axis whose <see cref="Label"/> is <paramref name="label"/>.</summary>
    public static bool TryParse(string? label, out TouchProbeAxis axis)
    {
        foreach (var candidate in Enum.GetValues<TouchProbeAxis>())
            if (string.Equals(Label(candidate), label, StringComparison.Ordinal)) { axis = candidate; return true; }
        axis = TouchProbeAxis.Z;
        return false;
    }

    /// <summary>True for the sideways axes X+, X−, Y+ and Y−.</summary>
    public static bool IsLateral(TouchProbeAxis axis) => axis != TouchProbeAxis.Z;

    /// <summary>The pose coordinate the axis reads: X 0, Y 1, Z 2.</summary>
    public static int Coordinate(TouchProbeAxis axis) => axis switch
    {
        TouchProbeAxis.XPlus or TouchProbeAxis.XMinus => 0,
        TouchProbeAxis.YPlus or TouchProbeAxis.YMinus => 1,
        _ => 2,
    };

    /// <summary>The pose's coordinate on the axis.</summary>
    public static double Along(TouchProbeAxis axis, Pose3<double> pose) => Coordinate(axis) switch
    {
        0 => pose.X,
        1 => pose.Y,
        _ => pose.Z,
    };

    /// <summary>The pose with its coordinate on the axis replaced by <paramref name="value"/>.</summary>
    public static Pose3<double> With(TouchProbeAxis axis, Pose3<double> pose, double value) => Coordinate(axis) switch
    {
        0 => new Pose3<double>(value, pose.Y, pose.Z, pose.Rx, pose.Ry, pose.Rz),
        1 => new Pose3<double>(pose.X, value, pose.Z, pose.Rx, pose.Ry, pose.Rz),
        _ => new Pose3<double>(pose.X, pose.Y, value, pose.Rx, pose.Ry, pose.Rz),
    };

    /// <summary>The sign of the tip's travel along the coordinate: −1 for Z (down), X− and Y−, +1 for X+ and Y+.</summary>
    public static double TravelSign(TouchProbeAxis axis) => axis is TouchProbeAxis.XPlus or TouchProbeAxis.YPlus ? 1 : -1;

    /// <summary>How far the tip travelled from <paramref name="from"/> to <paramref name="to"/> in its probing direction.</summary>
    public static double Travel(TouchProbeAxis axis, Pose3<double> from, Pose3<double> to) =>
        TravelSign(axis) * (Along(axis, to) - Along(axis, from));

    /// <summary>The pose's two coordinates off the axis, in the order <see cref="TouchAxisReference.StoredOrthogonal"/> keeps them.</summary>
    public static (double U, double V) Orthogonal(TouchProbeAxis axis, Pose3<double> pose) => Coordinate(axis) switch
    {
        0 => (pose.Y, pose.Z),
        1 => (pose.X, pose.Z),
        _ => (pose.X, pose.Y),
    };

    /// <summary>"X", "Y" or "Z".</summary>
    public static string Letter(TouchProbeAxis axis) => Coordinate(axis) switch
    {
        0 => "X",
        1 => "Y",
        _ => "Z",
    };

    /// <summary>The stored name of the axis: "Z", "X+", "X-", "Y+", "Y-".</summary>
    public static string Label(TouchProbeAxis axis) => axis switch
    {
        TouchProbeAxis.Z => "Z",
        _ => Letter(axis) + (TravelSign(axis) > 0 ? "+" : "-"),
    };

    /// <summary>The direction the tip travels, as the operator reads it: "-Z", "+X", "-X", "+Y", "-Y".</summary>
    public static string Direction(TouchProbeAxis axis) => (TravelSign(axis) > 0 ? "+" : "-") + Letter(axis);

    /// <summary>The direction away from the part, opposite to <see cref="Direction"/>.</summary>
    public static string Away(TouchProbeAxis axis) => (TravelSign(axis) > 0 ? "-" : "+") + Letter(axis);
}

/// <summary>The names of the values a touch-sense block keeps.</summary>
public static class TouchSenseKeys
{
    /// <summary>
    /// The stored contact of a lateral reference, one key per axis ("referenceXPlus"), apart from
    /// the height's "referenceZ" and the start's "referenceStart*".
    /// </summary>
    public static string ReferenceKeyFor(TouchProbeAxis axis) => "reference" + axis;
}
