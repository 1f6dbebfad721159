using System;
using System.Globalization;
using EvraNix.Automation.ProgramModel;
using EvraNix.Drawing;
using RocketWelder.SDK.Devices.Robot;

namespace EvraNix.Automation;

/// <summary>
/// The "Move circle around" recipe block.
///
/// The planner (<see cref="CircleGeometry"/>) works out the ring's segments, and this executes
/// them. The ring is cut from the point of the ring nearest to where the previous move ended.
/// A whole turn without the torch orbit goes to the station's native full-circle command when
/// the robot has one. Every other ring is cut as a chain of circular moves.
/// </summary>
public static class RobotCircleExtensions
{
    /// <summary>How close to <see cref="FullRingDeg"/> a sweep must be to count as a whole turn.</summary>
    public const double FullRingToleranceDeg = 1e-9;
    /// <summary>A whole turn round the axis.</summary>
    public const double FullRingDeg = 360.0;

    /// <summary>
    /// Drive a ring — the "Move circle around" block.
    /// </summary>
    /// <param name="entry">Where the previous move ended; the ring starts at its point nearest to this.</param>
    /// <param name="centre">The centre of the ring.</param>
    /// <param name="radiusMm">The radius of the ring.</param>
    /// <param name="tiltLeftRight">Tilt of the ring's plane, left to right.</param>
    /// <param name="tiltUpDown">Tilt of the ring's plane, up and down.</param>
    /// <param name="startDeg">Where round the ring the cut starts.</param>
    /// <param name="sweepDeg">How far round the ring the cut goes.</param>
    /// <param name="clockwise">The direction of the cut.</param>
    /// <param name="orbit">Whether the torch orbits along the ring.</param>
    /// <param name="travelAngleDeg">The torch's travel angle.</param>
    /// <param name="workAngleDeg">The torch's work angle.</param>
    /// <param name="travel">Velocity for the move to the entry point and the whole ring.</param>
    /// <param name="orbitSegmentSweepDeg">Degrees of ring each move covers when the torch orbits.</param>
    /// <param name="orbitEnabled">Whether the station allows the torch orbit.</param>
    /// <param name="blockId">The recipe block, named in a refusal or a fault. Optional.</param>
    /// <param name="centreName">The centre designation — "Move circle round P1". Optional.</param>
    public static void MoveCircleAround(
        this IRobot robot,
        Pose3<double> entry,
        Pose3<double> centre,
        double radiusMm,
        double tiltLeftRight,
        double tiltUpDown,
        double startDeg,
        double sweepDeg,
        bool clockwise,
        bool orbit,
        double travelAngleDeg,
        double workAngleDeg,
        Velocity travel,
        double orbitSegmentSweepDeg = CircleGeometry.DefaultOrbitSegmentSweepDeg,
        bool orbitEnabled = false,
        string blockId = "",
        string centreName = "")
    {
        ArgumentNullException.ThrowIfNull(robot);

        var ring = new Ring(blockId, centreName, sweepDeg);

        var circle = new CircleSpec(
            radiusMm,
            tiltLeftRight,
            tiltUpDown,
            startDeg,
            sweepDeg,
            clockwise,
            orbit,
            travelAngleDeg,
            workAngleDeg);

        // This is checked before planning, so a forbidden orbit is refused even when the geometry
        // would also fail.
        if (orbit && !orbitEnabled)
            throw ring.RefusedBeforeMotion(
                "the torch orbit is not enabled on this station, and this ring asks the torch to orbit. Turn the torch orbit off on this block to cut it now.");

        var plan = CircleGeometry.Plan(
            centre,
            circle,
            entry,
            CircleGeometry.SegmentSweepFor(circle, orbitSegmentSweepDeg));

        switch (plan.Refusal)
        {
            case CircleRefusal.NoStartPoint:
                throw ring.RefusedBeforeMotion(
                    "the previous move ends on the ring's centre line, so no point of the ring is nearest to it and the ring has no start. Start the circle from a point off the centre line.");
            // Every refusal from the planner stops the block before any motion. Only NoStartPoint
            // gets its own wording for the operator.
            case not CircleRefusal.None:
                throw ring.RefusedBeforeMotion($"the ring could not be planned ({plan.Refusal}).");
        }

        // A plan with no segments comes from a sweep that leaves nothing to cut, for example a
        // sweep of 0°.
        if (plan.Segments.Count == 0)
            throw ring.RefusedBeforeMotion(
                $"how far round is {Deg(sweepDeg)}, so there is no arc to cut.");

        // An approach under 0.5 mm is skipped, since the arm is already on the ring. A longer one
        // must succeed before any arc is cut.
        if (plan.ApproachMm >= CircleGeometry.MinApproachMm)
        {
            var toEntry = Issue(
                () => robot.MoveLin(plan.Start, travel),
                ring, fromDeg: 0, toDeg: 0,
                what: "the move onto the ring");

            // A rejected approach leaves the ring untouched, so it is reported as refused before
            // motion, not as a fault on the ring.
            if (toEntry != 0)
                throw ring.RefusedBeforeMotion(
                    $"the {plan.ApproachMm:0.#} mm move onto the ring was rejected by the station (code {toEntry}). Nothing of the ring was cut.");
        }

        // Only a whole turn with no orbit may use the native command; an orbiting torch changes
        // pose along the ring, and the native command takes only three poses.
        if (IsWholeTurn(sweepDeg) && !orbit && robot is IFullCircleRobot native)
        {
            DriveNativeRing(native, plan, travel, ring);
            return;
        }

        DriveSegments(robot, plan, travel, ring);
    }

    /// <summary>Whether a sweep is a whole turn, within <see cref="FullRingToleranceDeg"/>.</summary>
    public static bool IsWholeTurn(double sweepDeg)
        => Math.Abs(sweepDeg - FullRingDeg) <= FullRingToleranceDeg;

    // A whole turn without the torch orbit goes to the station's native full-circle command.
    private static void DriveNativeRing(
        IFullCircleRobot native,
        CirclePlan plan,
        Velocity travel,
        Ring ring)
    {
        // Departure and arrival at 120° and 240° split the ring in thirds, so the native command
        // gets two points apart from the start that fix the circle's plane and direction.
        var departure = plan.PoseAt(120);
        var arrival = plan.PoseAt(240);

        int rc;
        try
        {
            rc = native.MoveFullCircle(departure, arrival, travel);
        }
        catch (FullCircleFaultException fe) when (!fe.ArmMayHaveMoved)
        {
            // Nothing had moved, so the ring is refused before motion.
            throw ring.RefusedBeforeMotion(fe.Message, fe);
        }
        catch (FullCircleFaultException fe)
        {
            // A fault after the arm may have moved is reported over the whole ring. Only a
            // ReturnedTooSoon outcome marks the arm as possibly still moving.
            throw ring.FaultedSomewhereOnTheRing(
                fe,
                mayStillBeMoving: fe.Outcome == FullCircleOutcome.ReturnedTooSoon);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            // An unknown failure from the native command may have left the arm mid-ring, so it is
            // reported as possibly still moving.
            throw ring.FaultedSomewhereOnTheRing(e, mayStillBeMoving: true);
        }

        // A nonzero code that comes back without an exception is taken as a finished call, so the
        // arm is not reported as still moving.
        if (rc != 0)
            throw ring.FaultedSomewhereOnTheRing(
                new RobotException($"The station rejected the circle (code {rc})."),
                mayStillBeMoving: false);
    }

    private static void DriveSegments(IRobot robot, CirclePlan plan, Velocity travel, Ring ring)
    {
        double doneDeg = 0;

        foreach (var segment in plan.Segments)
        {
            // A throw inside Issue is reported between doneDeg and this arc's end, because the arm
            // may have stopped anywhere on this arc.
            int rc = Issue(
                () => robot.MoveCircular(segment.Via, segment.Target, travel),
                ring, doneDeg, segment.EndDeg,
                what: "the ring");

            if (rc != 0)
                throw ring.Faulted(doneDeg, segment.EndDeg,
                    $"the station rejected the arc ending {Deg(segment.EndDeg)} round the ring (code {rc}).");

            // Progress advances only after the station accepts the arc, so a failure on the next
            // arc reports the range from this end to that arc's end.
            doneDeg = segment.EndDeg;
        }
    }

    /// <summary>
    /// Issues one move. A failing station is reported as a fault, telling the operator where
    /// the move had got to.
    /// </summary>
    private static int Issue(Func<int> call, Ring ring, double fromDeg, double toDeg, string what)
    {
        try { return call(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            throw ring.Faulted(fromDeg, toDeg, $"the station failed on {what}: {e.Message}", e);
        }
    }

    /// <summary>"300°", not "299.99999866071625°".</summary>
    private static string Deg(double value) => value.ToString("0.#", CultureInfo.InvariantCulture) + "°";

    /// <summary>
    /// One ring, so the words in its failures are generated from one source.
    /// </summary>
    private readonly record struct Ring(string BlockId, string CentreName, double SweepDeg)
    {
        /// <summary>How the circle is named in a failure; "This circle" when its centre is not named.</summary>
        private string Named
            => CentreName.Length is 0
                ? "This circle"
                : $"Move circle round {CentreName}";

        /// <summary>Nothing has reached the station, so nothing has moved.</summary>
        public CircleRefusedException RefusedBeforeMotion(string because, Exception? inner = null)
            => Faulted(0, 0, because, inner);

        /// <summary>
        /// Only meant for the native full-circle command, which gives no progress: the range is
        /// always 0 to the whole sweep, so the message says the stop point is not known.
        /// </summary>
        public CircleRefusedException FaultedSomewhereOnTheRing(Exception inner, bool mayStillBeMoving)
            => Faulted(0, SweepDeg, inner.Message, inner, mayStillBeMoving: mayStillBeMoving);

        public CircleRefusedException Faulted(
            double fromDeg, double toDeg, string because,
            Exception? inner = null, bool mayStillBeMoving = false)
        {
            // How far round the ring it got — or that none of it did.
            var where = fromDeg.Equals(toDeg)
                ? fromDeg <= 0
                    ? "Nothing of the ring was cut."
                    : $"It stopped {Deg(fromDeg)} round the ring."
                : $"It stopped between {Deg(fromDeg)} and {Deg(toDeg)} round the ring — how far is not known, so check the part.";

            string stillMoving = mayStillBeMoving
                ? " The arm may still be moving — confirm it has stopped before commanding anything else."
                : "";

            return new CircleRefusedException(
                BlockId,
                fromDeg,
                toDeg,
                mayStillBeMoving,
                $"{Named}: {because} {where}{stillMoving}",
                inner);
        }
    }
}
