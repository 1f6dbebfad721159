namespace EvraNix.Automation.ProgramModel;

/// <summary>The preview editor has answered the paused step's review window. <c>Answered</c> false
/// means the window was torn down — disconnected, or the run surface disposed — which the owner
/// maps to the run's interrupted-style unwind, never to an accepted probe.</summary>
public readonly struct AdaptReview
{
    /// <summary>
    /// This is an unanswered result with no fit and an empty reason. It is what a torn-down window
    /// maps to.
    /// </summary>
    public static readonly AdaptReview NoWindow = new(false, false, null, "");

    public bool Answered { get; }
    public bool Rejected { get; }
    public double[]? Fit { get; }
    public string Reason { get; }

    private AdaptReview(bool answered, bool rejected, double[]? fit, string reason)
    {
        Answered = answered;
        Rejected = rejected;
        Fit = fit;
        Reason = reason;
    }

    /// <summary>
    /// An accepted review always carries a fit, and a rejected one always has a null fit. The
    /// private constructor lets only these three shapes exist.
    /// </summary>
    public static AdaptReview Accept(double[] fit) => new(true, false, fit, "");
    public static AdaptReview Reject(string reason) => new(true, true, null, reason);
}
