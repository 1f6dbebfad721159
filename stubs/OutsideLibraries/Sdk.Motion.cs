// Stand-in for the device SDK (RocketWelder.SDK.Devices.Motion), which no registry serves: the
// positioner and track devices and their rotary and linear axes.
using EvraNix.Drawing;
using EvraNix.Drawing.Units;

namespace RocketWelder.SDK.Devices.Motion;

/// <summary>Revolving reads as degrees, the same as Rotary.</summary>
public enum AxisKind
{
    Rotary,
    Linear,
    Revolving,
}

[Flags]
public enum AxisCapabilities
{
    None = 0,
    Wraps = 1,
    ManagesDirection = 2,
}

public enum MotionDeviceKind
{
    Positioner,
    LinearTrack,
}

public interface IMotionAxis
{
    string Name { get; }
    AxisCapabilities Capabilities { get; }
    Task HomeAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
}

/// <summary>An axis that turns, in degrees.</summary>
public interface IRotaryAxis : IMotionAxis
{
    Degree<double>? Angle { get; }
    Degree<double> Tolerance { get; }
    Degree<double> RestTolerance { get; }
    Task MoveAbsoluteAsync(Degree<double> target, Percentage speed, CancellationToken ct = default);
    Task MoveAbsoluteAsync(Degree<double> target, AngularSpeed<double, DegreePerSecond<double>> speed, CancellationToken ct = default);
    Task MoveRelativeAsync(Degree<double> distance, Percentage speed, CancellationToken ct = default);
    Task MoveRelativeAsync(Degree<double> distance, AngularSpeed<double, DegreePerSecond<double>> speed, CancellationToken ct = default);
    Task MoveVelocityAsync(AngularSpeed<double, DegreePerSecond<double>> speed, CancellationToken ct = default);
}

/// <summary>An axis that slides, in millimetres.</summary>
public interface ILinearAxis : IMotionAxis
{
    Length<double, Millimetre<double>>? Offset { get; }
    Length<double, Millimetre<double>> Tolerance { get; }
    Length<double, Millimetre<double>> RestTolerance { get; }
    Task MoveAbsoluteAsync(Length<double, Millimetre<double>> target, Percentage speed, CancellationToken ct = default);
    Task MoveAbsoluteAsync(Length<double, Millimetre<double>> target, Speed<double, MillimetrePerSecond<double>> speed, CancellationToken ct = default);
    Task MoveRelativeAsync(Length<double, Millimetre<double>> distance, Percentage speed, CancellationToken ct = default);
    Task MoveRelativeAsync(Length<double, Millimetre<double>> distance, Speed<double, MillimetrePerSecond<double>> speed, CancellationToken ct = default);
    Task MoveVelocityAsync(Speed<double, MillimetrePerSecond<double>> speed, CancellationToken ct = default);
}

/// <summary>A device that owns motion axes.</summary>
public interface IMotionDevice
{
    MotionDeviceKind Kind { get; }
    IReadOnlyList<IMotionAxis> Axes { get; }
}

public interface IPositioner : IMotionDevice;

public interface ILinearTrack : IMotionDevice;
