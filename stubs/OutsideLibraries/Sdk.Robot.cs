// Stand-in for the device SDK (RocketWelder.SDK.Devices.Robot), which no registry serves: the
// robot interfaces, the velocity and weave values and the robot fault.
using System.Globalization;
using EvraNix.Drawing;
using RocketWelder.SDK.Abstractions;

namespace RocketWelder.SDK.Devices.Robot;

/// <summary>How a <see cref="Velocity"/> is measured.</summary>
public enum VelocityKind
{
    MmPerSecond,
    Percentage,
}

/// <summary>A commanded speed: millimetres per second, or a percentage of the robot's top speed.</summary>
public readonly record struct Velocity(VelocityKind Kind, double Value)
{
    public static Velocity MmPerSecond(double value) => new(VelocityKind.MmPerSecond, value);
    public static Velocity Percentage(double value) => new(VelocityKind.Percentage, value);

    public override string ToString() =>
        Value.ToString("0.##", CultureInfo.InvariantCulture) + (Kind == VelocityKind.MmPerSecond ? " mm/s" : " %");
}

/// <summary>The six joint angles of an arm posture, in degrees.</summary>
public readonly record struct Joints(double J1, double J2, double J3, double J4, double J5, double J6);

public enum SplineSmoothness
{
    Exact,
    Smooth,
}

public enum WeaveInstruction
{
    Pendulum,
    Spin,
}

public enum WeaveSwingType
{
    Sine,
    Triangle,
}

/// <summary>A weave pattern.</summary>
public sealed class WeaveProfile(
    WeaveSwingType swingType, WeaveInstruction instruction, double frequencyHz, double amplitudeMm,
    bool includeDwell, int leftDwellMs, int rightDwellMs, bool stationaryWait, double azimuthDeg, double rollDeg)
{
    public WeaveSwingType SwingType { get; } = swingType;
    public double FrequencyHz { get; } = frequencyHz;
    public double AmplitudeMm { get; } = amplitudeMm;
}

/// <summary>A robot that moves its tool centre point. A move returns 0, or the controller's code.</summary>
public interface IRobot : IDevice
{
    int MoveLin(Pose3<double> target, Velocity velocity);
    int MovePtp(Pose3<double> target, Velocity velocity);
    int MoveCircular(Pose3<double> via, Pose3<double> target, Velocity velocity);
    int MoveSpline(Pose3<double>[] route, Velocity velocity, SplineSmoothness smoothness);
    int MoveCorner(Pose3<double> entry, Pose3<double> destination, Pose3<double> exit, double radius, Velocity turn, Velocity travel);
    int MoveJoint(Joints joints);
    bool TryGetActualPose(ref Pose3<double> pose);
}

/// <summary>A robot whose pose can be read while it moves.</summary>
public interface INonBlockingPoseRobot : IRobot
{
    bool TryGetActualPoseNow(ref Pose3<double> pose);
}

/// <summary>A robot whose move in progress can be stopped.</summary>
public interface IStoppableRobot
{
    void Stop();
}

/// <summary>A robot that weaves.</summary>
public interface IWeavingRobot
{
    int BeginWeave(WeaveProfile profile);
    void EndWeave(WeaveInstruction instruction);
}

/// <summary>A fault the robot reported.</summary>
public class RobotException : Exception
{
    public RobotException(string message) : base(message) { }
    public RobotException(string message, Exception? innerException) : base(message, innerException) { }
}
