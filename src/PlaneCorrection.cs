using System;
using EvraNix.Drawing;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// The fitted local tangent plane of the scanned workpiece: a point on it
/// (<paramref name="OriginX"/>, <paramref name="OriginY"/>, <paramref name="Z0"/>)
/// and its two lateral slopes - the Z increase per millimetre in X and in Y
/// (design doc 12.10.1, 12.10.2).
/// </summary>
public readonly record struct SurfacePlane(double OriginX, double OriginY, double Z0, double SlopeX, double SlopeY)
{
    /// <summary>The plane's height at a point.</summary>
    public double ZAt(double x, double y) => Z0 + SlopeX * (x - OriginX) + SlopeY * (y - OriginY);

    /// <summary>Unit normal of the fitted plane, with a positive Z component.</summary>
    public Vector3<double> Normal
    {
        get
        {
            // The unnormalised normal is (-SlopeX, -SlopeY, 1); dividing by its length keeps Z
            // positive for every slope. Example: SlopeX 1, SlopeY 0 gives about (-0.707, 0,
            // 0.707).
            var invLen = 1.0 / Math.Sqrt(SlopeX * SlopeX + SlopeY * SlopeY + 1.0);
            return new(-SlopeX * invLen, -SlopeY * invLen, invLen);
        }
    }

    /// <summary>The plane's tilt from horizontal, degrees - the first thing
    /// an operator reads when a correction looks wrong.</summary>
    public double TiltDegrees => Math.Atan(Math.Sqrt(SlopeX * SlopeX + SlopeY * SlopeY)) * 180.0 / Math.PI;
}

/// <summary>Warning thresholds of the plane fit; design doc 12.11.</summary>
public sealed record PlaneFitOptions
{
    /// <summary>Nominal per-probe Z noise in millimetres; drives the 12.11.3
    /// leverage (extrapolation) warning.</summary>
    public double ProbeSigmaMm { get; init; } = 0.05;

    /// <summary>Largest tilt uncertainty, in degrees, before a warning.</summary>
    public double MaxTiltSigmaDegrees { get; init; } = 10.0 / 60.0;

    /// <summary>Worst plane residual, millimetres, before a correction is shown
    /// as warning.</summary>
    public double ResidualWarnMm { get; init; } = 0.2;

    /// <summary>Surface tilt, in degrees, beyond which a tilted-workpiece
    /// warning applies.</summary>
    public double SurfaceTiltWarnDegrees { get; init; } = 10.0;

    /// <summary>
    /// A shared instance is harmless because the record has only init setters; callers change a
    /// value through a with-expression.
    /// </summary>
    public static readonly PlaneFitOptions Default = new();
}
