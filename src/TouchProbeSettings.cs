using RocketWelder.SDK.Devices.Robot;
namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Parameters for a touch-probe program step: how deep to look for contact, how fast to travel,
/// and how much to back off afterwards.
/// </summary>
/// <param name="MaxDepthMm">How far past the taught pose the step looks for the object.</param>
/// <param name="FastSpeed">Speed for covering the search reach.</param>
/// <param name="FineSpeed">Speed for the fine search until contact fires.</param>
/// <param name="RetractMm">How far back off the contact point the step settles. Zero leaves the tool at the switch.</param>
/// <param name="ApproachSpeed">Speed for moving back to the approach point.</param>
public sealed record TouchProbeSettings(
    double MaxDepthMm,
    Velocity FastSpeed,
    Velocity FineSpeed,
    double RetractMm,
    Velocity ApproachSpeed)
{
    /// <summary>
    /// Fine speed is a tenth of fast speed and the retract of 0.6 mm clears the 0.5 mm fine
    /// overtravel, so the settled tool sits just off the switch.
    /// </summary>
    public static readonly TouchProbeSettings Default = new(
        MaxDepthMm: 25,
        FastSpeed: Velocity.MmPerSecond(10),
        FineSpeed: Velocity.MmPerSecond(1),
        RetractMm: 0.6,
        ApproachSpeed: Velocity.MmPerSecond(20));

    /// <summary>
    /// How far past the switch trigger the tool may keep travelling while deceleration finishes.
    /// </summary>
    public const double FineOvertravelMm = 0.5;

    /// <summary>How much range is kept past a target.</summary>
    public const double LimitMarginMm = 1;

    /// <summary>"Triggered where it already sat": contact read within this distance of the start.</summary>
    public const double AtStartMm = 0.1;

    /// <summary>How far the approach point may be from the target without that being the same position.</summary>
    public const double ApproachClearanceMm = 1;
}
