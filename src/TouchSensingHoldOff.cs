using System.Diagnostics;
using RocketWelder.SDK.Devices.Welding;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// Before touch sensing is armed, the welder must confirm it is off — a sensing cycle left over
/// from an earlier probe would otherwise be taken for this one.
/// </summary>
public static class TouchSensingHoldOff
{
    /// <summary>How long the welder may take to confirm touch sensing off.</summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(1);

    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(5);

    /// <summary>Waits until the welder reports touch sensing off; throws when it does not within <see cref="Bound"/>.</summary>
    public static async Task WaitAsync(ITouchSensingWelder welder, CancellationToken ct)
    {
        var since = Stopwatch.GetTimestamp();
        while (welder.TouchSensingActive)
        {
            if (Stopwatch.GetElapsedTime(since) > Bound)
                throw new TouchProbeException(TouchSenseText.HoldOffNotConfirmed);
            await Task.Delay(Poll, ct).ConfigureAwait(false);
        }
    }
}
