/*
 * Builds the sentences the operator sees for touch sensing. Fixed messages are constants, and the
 * methods fill measured distances, limits, block names and point names into sentences. Every
 * number is formatted through string.Create with the invariant culture, so decimal separators do
 * not follow the operator's locale. Of turns a probe exception into one of these sentences.
 * WelderRefusal and RobotRefusal return null for a capable device and a refusal sentence
 * otherwise. The lateral texts take their direction words and axis letters from TouchProbeAxes.
 */
using System;
using System.Globalization;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Devices.Robot;
using RocketWelder.SDK.Devices.Welding;

namespace EvraNix.Automation.ProgramModel
{
    /// <summary>Operator-facing texts for touch sensing.</summary>
    public static class TouchSenseText
    {
        public const string ArcIsOn = "Touch sense cannot start while the arc is on.";
        public const string SignalStuckHigh = "Touch signal is stuck high — check the welder.";
        /// <summary>
        /// Tells the operator to move the start point up; the axis-aware WireTouchingAtStartAlong
        /// names the away-from-part direction instead.
        /// </summary>
        public const string WireTouchingAtStart = "The wire is touching the part at the start point — move the start point up.";
        public const string SignalNotUpdating = "Welder touch signal is not updating.";
        public const string SignalStaysHighAfterRetract = "Touch signal stays high after retract — wire stuck or bent.";
        public const string NoContactInFinePass = "No contact in the fine pass — the part moved or the wire was pushed back.";
        public const string SwitchedOffDuringProbe = "Touch sensing was switched off during the probe.";
        public const string ArmDidNotStop = "The arm did not stop on touch — use the emergency stop.";
        public const string DeviceChanged = "The welder or robot device was changed during the probe — the arm was stopped.";
        public const string HoldOffNotConfirmed = "The welder did not confirm touch sensing off — check the welder connection.";
        /// <summary>
        /// These two are lower-case fragments, not full sentences like the other constants.
        /// </summary>
        public const string StoppedExternally = "stopped externally";
        public const string DryRun = "dry run — height not measured";
        public const string LateralNeedsOnePoint = "Remove the extra probe points first — plane fitting works only along Z.";

        /// <summary>
        /// This is static readonly, not const, because it is built by calling NotReady at type
        /// initialization. The result is "The welder is not ready for touch sensing: the
        /// touch-sensing command was not accepted."
        /// </summary>
        public static readonly string ArmNotAccepted = NotReady("the touch-sensing command was not accepted");

        /// <summary>
        /// The return code is formatted with the invariant culture, so rc -3 gives "Move rejected
        /// by the robot: -3."
        /// </summary>
        public static string MoveRejected(int rc) =>
            string.Create(CultureInfo.InvariantCulture, $"Move rejected by the robot: {rc}.");

        /// <summary>
        /// Whitespace and all trailing periods are trimmed before one period is added, so " busy "
        /// and "busy.." both end as "...: busy.". A null or blank reason becomes the fixed fallback
        /// text.
        /// </summary>
        public static string NotReady(string reason) =>
            "The welder is not ready for touch sensing: " +
            (string.IsNullOrWhiteSpace(reason) ? "the welder gave no reason" : reason.Trim().TrimEnd('.')) + ".";

        /// <summary>
        /// The format "0.##" drops trailing zeros, so 5 prints as "5 mm", 2.5 as "2.5 mm" and 3.75
        /// as "3.75 mm".
        /// </summary>
        public static string NoContactWithinDepth(double depthMm, string startName) =>
            string.Create(CultureInfo.InvariantCulture,
                $"No contact within {depthMm:0.##} mm below {startName} — move the start point lower or increase Maximum search depth.");

        public static string NoContactWithinCorrection(double maxCorrectionMm) =>
            string.Create(CultureInfo.InvariantCulture,
                $"No contact down to {maxCorrectionMm:0.##} mm below the reference height — the part is more than {maxCorrectionMm:0.##} mm lower than when it was probed.");

        /// <summary>
        /// The current depth always shows one decimal and the maximum shows at most one, so phase
        /// "Fine" at 1.23 of 10 gives "Fine · 1.2 / 10 mm".
        /// </summary>
        public static string Progress(string phase, double depthMm, double maxDepthMm) =>
            string.Create(CultureInfo.InvariantCulture, $"{phase} · {depthMm:0.0} / {maxDepthMm:0.#} mm");

        public static string OverLimit(double dz, double maxCorrectionMm) =>
            string.Create(CultureInfo.InvariantCulture,
                $"Measured height change {dz:0.00} mm exceeds the {maxCorrectionMm:0.##} mm limit.");

        /// <summary>
        /// The three-section format forces a sign: 0.5 gives "dz +0.50 mm", -0.5 gives "dz -0.50
        /// mm" and zero gives "dz +0.00 mm". A replayed value also gets " (reused)".
        /// </summary>
        public static string Result(double dz, bool replayed) =>
            string.Create(CultureInfo.InvariantCulture, $"dz {dz:+0.00;-0.00;+0.00} mm") + (replayed ? " (reused)" : "");

        /// <summary>
        /// Adds " (reused)" first and then " — " plus the warning, but only when the warning has
        /// text. For example, 4 points, 0.3 and 1.5 give "plane from 4 points: dz +0.30 mm, tilt
        /// 1.50°".
        /// </summary>
        public static string PlaneResult(double dzAtCentroid, double tiltDegrees, int points, bool replayed, string warning = null) =>
            string.Create(CultureInfo.InvariantCulture,
                $"plane from {points} points: dz {dzAtCentroid:+0.00;-0.00;+0.00} mm, tilt {tiltDegrees:0.00}°")
            + (replayed ? " (reused)" : "")
            + (string.IsNullOrWhiteSpace(warning) ? "" : " — " + warning);

        /// <summary>
        /// The residual and the limit both show exactly two decimals, so the operator can compare
        /// them directly.
        /// </summary>
        public static string PlaneResidualOverLimit(string blockName, string pointName, double residualMm, double limitMm) =>
            string.Create(CultureInfo.InvariantCulture,
                $"{blockName}: the probes do not lie on one plane — {pointName} is {residualMm:0.00} mm off it (limit {limitMm:0.00} mm). A probe misfired or the surface is not flat; check the part and run again.");

        public static string TwoProbesCannotDefineAPlane(string blockName) =>
            blockName + ": two probes cannot define a plane — add a third or remove one.";

        public static string ProbeReferenceFirstAt(string blockName, string pointName) =>
            blockName + ": probe the reference at " + pointName + " first.";

        public static string ReferenceFromEarlierProbe(string blockName, string pointName) =>
            blockName + ": probe the reference again — " + pointName + " is from an earlier probe.";

        public static string TeachProbePointFirst(string blockName, string pointName) =>
            blockName + ": teach " + pointName + " first.";

        public static string PlaneRefused(string blockName, string reason) =>
            blockName + ": " + reason;

        public static string At(string pointName, string sentence) =>
            pointName + ": " + sentence;

        /// <summary>
        /// True means the kept correction came from a touch-sensed plane and this run has none;
        /// false means the reverse.
        /// </summary>
        public static string KeptFitInAnotherFrame(bool measuredUnderPlane) =>
            measuredUnderPlane
                ? "the kept correction was measured on a touch-sensed plane and this run has none, so it is not reused."
                : "the kept correction was measured without a touch-sensed plane and this run has one, so it is not reused.";

        /// <summary>
        /// Math.Abs drops the sign, so a difference of 1.24 mm either way reads "by 1.2 mm".
        /// </summary>
        public static string DepthCrossCheck(string pointName, double deltaMm) =>
            string.Create(CultureInfo.InvariantCulture,
                $"{pointName}: camera depth differs from the touch-sensed height by {Math.Abs(deltaMm):0.0} mm.");

        public static string AdaptationHasNoViews(string adaptName) =>
            adaptName + " has no views, so it cannot use the touch-sensed height.";

        public static string AdaptationCannotUseHeight(string adaptName) =>
            adaptName + " cannot use the touch-sensed height on this host — update RocketWelder.";

        /// <summary>
        /// Returns null when the welder implements ITouchSensingWelder. Otherwise it names the
        /// welder by the given name or, if that is blank, by Name. A null welder fails the type
        /// test and is refused as "(none)".
        /// </summary>
        public static string WelderRefusal(IWeldingMachine welder, string name = null) =>
            welder is ITouchSensingWelder
                ? null
                : "The welder " + (string.IsNullOrWhiteSpace(name) ? Name(welder) : name) + " does not support touch sensing.";

        /// <summary>
        /// Both IStoppableRobot and INonBlockingPoseRobot are required, so a robot with only one of
        /// them is refused.
        /// </summary>
        public static string RobotRefusal(IRobot robot, string name = null) =>
            robot is IStoppableRobot and INonBlockingPoseRobot
                ? null
                : "The robot " + (string.IsNullOrWhiteSpace(name) ? Name(robot) : name) + " cannot stop a move on touch.";

        public static string ProbeReferenceFirst(string blockName) =>
            blockName + ": probe the reference first.";

        public static string NothingToReuse(string blockName) =>
            blockName + " is switched off and there is no measured height to reuse. Switch it on and run once.";

        public static string NoPlaneToReuse(string blockName) =>
            blockName + " is switched off and there is no measured plane to reuse — its kept height was measured at one point. Switch it on and run once.";

        public static string NoMeasuredHeightToRedo(string blockName) =>
            blockName + " has no measured height in the run being redone. Tick it to probe again.";

        public static string KeptHeightIsNoPlane(string blockName) =>
            blockName + " has no measured plane to reuse — its kept height was measured at one point. Probe it again to measure the plane.";

        public static string DeviceInUse(string deviceName) =>
            "Device " + deviceName + " is in use by Touch sense — stop the probe or wait for it to finish.";

        public static string ProbeReferenceRunning(string robotName) =>
            "Probe reference is running on " + robotName + ". Stop it or wait for it to finish.";

        /// <summary>
        /// The clearance rule in the text is a fixed sentence. minimumZ shows one decimal, so 3
        /// gives "at least 3.0 mm".
        /// </summary>
        public static string RaiseStartPoint(double minimumZ) =>
            string.Create(CultureInfo.InvariantCulture,
                $"Raise the start point to at least {minimumZ:0.0} mm above the part, or lower Maximum rise (clearance = Maximum rise + 1 mm).");

        public static string RaiseMaxDepth(double minimumDepthMm) =>
            string.Create(CultureInfo.InvariantCulture, $"Set Maximum search depth to at least {minimumDepthMm:0.0} mm.");

        /// <summary>
        /// The direction wording comes from TouchProbeAxes.Direction and appears twice: once for
        /// where the search went and once for where to move.
        /// </summary>
        public static string NoContactWithinTravel(TouchProbeAxis axis, double travelMm, string startName) =>
            string.Create(CultureInfo.InvariantCulture,
                $"No contact within {travelMm:0.##} mm in {TouchProbeAxes.Direction(axis)} of {startName} — move the start point toward the part ({TouchProbeAxes.Direction(axis)}) or increase Maximum search travel.");

        /// <summary>
        /// The same limit value fills both places in the sentence, so the two numbers always match.
        /// </summary>
        public static string NoContactPastReference(TouchProbeAxis axis, double maxCorrectionMm) =>
            string.Create(CultureInfo.InvariantCulture,
                $"No contact within {maxCorrectionMm:0.##} mm past the reference in {TouchProbeAxes.Direction(axis)} — the part face is more than {maxCorrectionMm:0.##} mm further in {TouchProbeAxes.Direction(axis)} than when it was probed.");

        /// <summary>
        /// Uses TouchProbeAxes.Away(axis), which gives the direction away from the part for this
        /// axis.
        /// </summary>
        public static string WireTouchingAtStartAlong(TouchProbeAxis axis) =>
            "The wire is touching the part at the start point — move the start point away from the part (" + TouchProbeAxes.Away(axis) + ").";

        /// <summary>
        /// The clearance shows one decimal, and the away direction comes from TouchProbeAxes.Away.
        /// </summary>
        public static string MoveStartAway(TouchProbeAxis axis, double clearanceMm) =>
            string.Create(CultureInfo.InvariantCulture,
                $"Move the start point at least {clearanceMm:0.0} mm away from the part face ({TouchProbeAxes.Away(axis)} of the reference), or lower Maximum shift toward start (clearance = Maximum shift toward start + 1 mm).");

        public static string RaiseMaxTravel(double minimumTravelMm) =>
            string.Create(CultureInfo.InvariantCulture, $"Set Maximum search travel to at least {minimumTravelMm:0.0} mm.");

        /// <summary>
        /// The shift name is "d" followed by the lower-cased TouchProbeAxes.Letter, and the value
        /// is signed with two decimals, like the Z texts.
        /// </summary>
        public static string OverLimitAlong(TouchProbeAxis axis, double d, double limitMm) =>
            string.Create(CultureInfo.InvariantCulture,
                $"Measured shift d{TouchProbeAxes.Letter(axis).ToLowerInvariant()} {d:+0.00;-0.00;+0.00} mm exceeds the {limitMm:0.##} mm limit.");

        /// <summary>
        /// Uses the same signed format and " (reused)" suffix as Result, with an axis-specific name
        /// in place of "dz".
        /// </summary>
        public static string LateralResult(TouchProbeAxis axis, double d, bool replayed) =>
            string.Create(CultureInfo.InvariantCulture,
                $"d{TouchProbeAxes.Letter(axis).ToLowerInvariant()} {d:+0.00;-0.00;+0.00} mm") + (replayed ? " (reused)" : "");

        /// <summary>
        /// Keeps the letter exactly as TouchProbeAxes.Letter returns it, without lower-casing.
        /// </summary>
        public static string DryRunAlong(TouchProbeAxis axis) =>
            "dry run — " + TouchProbeAxes.Letter(axis) + " not measured";

        /// <summary>
        /// If TouchProbeAxes.TryParse reads storedLabel, its direction wording is shown. Otherwise
        /// the raw label appears in single quotes, so an unrecognised label is still visible to the
        /// operator.
        /// </summary>
        public static string KeptOnAnotherAxis(string blockName, string storedLabel, TouchProbeAxis current) =>
            blockName + ": the kept correction was measured along " +
            (TouchProbeAxes.TryParse(storedLabel, out var stored) ? TouchProbeAxes.Direction(stored) : "'" + storedLabel + "'") +
            " and the block now probes along " + TouchProbeAxes.Direction(current) +
            ", so there is nothing to reuse. Switch it on and run once to probe again.";

        /// <summary>The operator-facing sentence for a probe failure.</summary>
        public static string Of(Exception ex) => ex switch
        {
            null => "",
            ArmDidNotStopException => ArmDidNotStop,
            TouchSensingNotReadyException notReady => NotReady(notReady.Reason),
            TouchSignalStaleException => SignalNotUpdating,
            TouchSensingLostException lost => lost.Reason is TouchSensingLostReason.DeviceChanged or TouchSensingLostReason.ConfigurationChanged
                ? DeviceChanged
                : SwitchedOffDuringProbe,
            TimeoutException => SignalNotUpdating,
            TouchProbeException probe => probe.Message,
            OperationCanceledException => StoppedExternally,
            _ => ex.Message,
        };

        /// <summary>
        /// The order of cases matters: a device that is both a welder and a robot is named by its
        /// welder Id. Null gives "(none)", and any other object falls back to its runtime type
        /// name.
        /// </summary>
        private static string Name(object device) => device switch
        {
            IWeldingMachine welder => welder.Id.ToString(),
            IRobot robot => robot.Id.ToString(),
            null => "(none)",
            _ => device.GetType().Name,
        };
    }
}
