namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// A fault (not an operator cancellation — that is <c>OperationCanceledException</c>) of a
/// timed-circle move, thrown from its wait. Carries the <see cref="FullCircleOutcome"/> so callers can
/// tell a refusal before any motion from the outcomes that may have moved the arm. Derives from
/// <see cref="RocketWelder.SDK.Devices.Robot.RobotException"/> so existing robot catch sites still see
/// a robot fault; <see cref="ControllerCode"/> surfaces the controller diagnostic when there is one.</summary>
public sealed class FullCircleFaultException : RocketWelder.SDK.Devices.Robot.RobotException
{
    /// <param name="outcome">Which failure shape was observed.</param>
    public FullCircleFaultException(FullCircleOutcome outcome, string message,
                                    int? controllerCode = null,
                                    System.Exception? innerException = null)
        : base(message, innerException)
    {
        // A controller code is optional; null means the outcome was not read from a controller
        // diagnostic.
        Outcome = outcome;
        ControllerCode = controllerCode;
    }

    /// <summary>Which failure shape was observed.</summary>
    public FullCircleOutcome Outcome { get; }
    /// <summary>The controller fault diagnostic, when the outcome was determined from one.</summary>
    public int? ControllerCode { get; }

    /// <summary>True for every outcome except <see cref="FullCircleOutcome.RefusedBeforeMotion"/>, in
    /// which the arm has not moved.</summary>
    public bool ArmMayHaveMoved => Outcome != FullCircleOutcome.RefusedBeforeMotion;
}
