using System;
using EvraNix.Drawing;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// The depth a captured touch attributes to the taught pose: the centroid summary
/// <see cref="Dz"/> plus, when a full plane fit was used, the complete
/// <see cref="PlaneCorrection"/>.
/// </summary>
/// <param name="Dz">The touch depth displacement added to the taught Z.</param>
public readonly record struct TouchCorrection(double Dz)
{
    /// <summary>The least-squares plane behind the touch correction, or <c>null</c> when
    /// the correction is the centroid summary alone.</summary>
    public PlaneCorrection? Plane { get; init; }

    /// <summary>No depth correction.</summary>
    public static readonly TouchCorrection None = new(0.0);

    /// <summary>Builds a correction from a plane fit; <see cref="Dz"/> is taken from the
    /// plane's depth at its centroid.</summary>
    public static TouchCorrection Of(PlaneCorrection plane)
    {
        // A null plane is refused here because a null Plane would silently fall back to the scalar
        // path with a Dz never computed.
        ArgumentNullException.ThrowIfNull(plane);
        // Dz is cached from the plane so code that reads only the scalar sees the same depth the
        // plane would give at its centroid.
        return new TouchCorrection(plane.DzAtCentroid) { Plane = plane };
    }

    /// <summary>
    /// Adds the correction to a taught pose's Z, returning the corrected pose. When a
    /// <see cref="PlaneCorrection"/> is attached, the plane's adjustment is applied instead
    /// (<see cref="PlaneCorrection.ApplyToPoint"/>).
    /// </summary>
    public Pose3<double> Apply(Pose3<double> current, double taughtZ)
    {
        // With a plane attached, Dz is ignored and the plane alone decides the corrected Z; the
        // taught Z is passed in uncorrected so the depth is not added twice.
        var plane = Plane;
        return plane is null
            ? new Pose3<double>(current.X, current.Y, taughtZ + Dz, current.Rx, current.Ry, current.Rz)
            : plane.ApplyToPoint(new Pose3<double>(current.X, current.Y, taughtZ, current.Rx, current.Ry, current.Rz));
    }
}
