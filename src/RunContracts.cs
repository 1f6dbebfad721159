using System;
using System.Threading;
using System.Threading.Tasks;
using EvraNix.Drawing;
using RocketWelder.SDK.Devices.Robot;

namespace EvraNix.Automation.ProgramModel
{
    /// <summary>Optional observer for the steps of a run.</summary>
    public interface IRunProgress
    {
        /// <summary>
        /// Called as a step begins; the id names the step in the later calls for the same step.
        /// </summary>
        void Started(string id);
        /// <summary>
        /// Hands over the queued task so the observer can follow the step to its end.
        /// </summary>
        void CompleteWhen(string id, Task queued);
        /// <summary>
        /// Reports the exception that ended the step.
        /// </summary>
        void Faulted(string id, Exception ex);
        /// <summary>
        /// Reports a step that stopped before finishing but did not fault.
        /// </summary>
        void Interrupted(string id);
    }

    /// <summary>Host-provided progress for the touch probe.</summary>
    public interface ITouchProbeProgress
    {
        /// <summary>
        /// Depth and maximum depth are in millimetres and shown as "phase · depth / max mm", for
        /// example "Fine · 2.5 / 10 mm".
        /// </summary>
        void Phase(string phase, double depthMm, double maxDepthMm);
    }

    /// <summary>Displays a block's message to the operator and returns when they confirm it.</summary>
    public delegate Task OperatorPromptWire(string blockId, string message, CancellationToken ct);

    /// <summary>
    /// Why a block's probes cannot give a plane; each member says which check failed.
    /// </summary>
    public enum PlaneRefusal
    {
        /// <summary>Fewer than three corrected probes on the block's segment of the plane.</summary>
        TooFewProbes,
        /// <summary>A corrected probe height was not a finite number.</summary>
        NonFinite,
        /// <summary>The probes do not span two directions — no plane through them.</summary>
        Collinear,
        /// <summary>The probes span no usable baseline.</summary>
        BaselineTooSmall,
    }

    /// <summary>Parameter keys a host fills in for one run.</summary>
    public static class RunInputKeys
    {
        public const string SkipWeldPaths = "rw.run.skipWeldPaths";
        public const string ExecuteBlocks = "rw.run.executeBlocks";
        /// <summary>
        /// A percentage, not a key; the other members are key strings.
        /// </summary>
        public const double DefaultApproachTravelPercent = 20d;

        /// <summary>
        /// Every key uses the "rw.run." prefix so run inputs stay apart from other parameters.
        /// </summary>
        public const string StretchStarts = "rw.run.stretchStarts";
        public const string StretchEnds = "rw.run.stretchEnds";
        public const string ReplayFits = "rw.run.replayFits";
        public const string ReplayAnchorMeasurements = "rw.run.replayAnchorMeasurements";
        public const string ReplayHeights = "rw.run.replayHeights";
        public const string ReplayPlanes = "rw.run.replayPlanes";
        /// <summary>Recorded lateral shifts the host replays into this run's Probe blocks.</summary>
        public const string ReplayAxes = "rw.run.replayAxes";
        public const string ExpectedGeometry = "rw.run.expectedGeometry";
        public const string ValueOverrides = "rw.run.valueOverrides";
        /// <summary>
        /// Applies to the whole run; StretchTimingByBlock holds per-block values.
        /// </summary>
        public const string StretchTiming = "rw.run.stretchTiming";
        public const string StretchTimingByBlock = "rw.run.stretchTimingByBlock";
    }

    /// <summary>Why a probe stopped where it did.</summary>
    public enum FloorBound
    {
        /// <summary>No contact within the maximum search depth.</summary>
        MaxDepth,
        /// <summary>No contact down to the maximum correction below the reference.</summary>
        MaxCorrection,
    }

    /// <summary>The operation a queued axis step performs.</summary>
    public enum AxisOperation
    {
        /// <summary>
        /// The order of the members is their numeric value, so reordering changes stored or
        /// compared values.
        /// </summary>
        MoveAbsolute,
        MoveRelative,
        MoveVelocity,
        Home,
        Stop,
    }

    /// <summary>
    /// Ways a full-circle move can end without success, from before motion to after it.
    /// </summary>
    public enum FullCircleOutcome
    {
        RefusedBeforeMotion,
        FaultedMidMotion,
        ReturnedTooSoon,
    }

    /// <summary>
    /// Pending is the default value, so a step that was never started reads as Pending.
    /// </summary>
    public enum StepState
    {
        Pending,
        Running,
        Done,
        Faulted,
        Interrupted,
    }

    /// <summary>
    /// Z probes downward; the others probe sideways along the named axis and sign.
    /// </summary>
    public enum TouchProbeAxis
    {
        Z,
        XPlus,
        XMinus,
        YPlus,
        YMinus,
    }

    public interface IFullCircleRobot
    {
        /// <summary>
        /// Returns a robot code instead of throwing; MoveRejected shows a nonzero code to the
        /// operator.
        /// </summary>
        int MoveFullCircle(Pose3<double> p1, Pose3<double> p2, Velocity travel);
    }
}
