// Stand-in for the device SDK (RocketWelder.SDK.Devices.Welding), which no registry serves: the
// welder, its touch sensing and the touch-sensing faults.
using RocketWelder.SDK.Abstractions;

namespace RocketWelder.SDK.Devices.Welding;

public interface IWeldingMachine : IDevice
{
    /// <summary>The arc switch.</summary>
    bool WeldingStart { get; set; }
}

/// <summary>A welder that senses the wire touching the part.</summary>
public interface ITouchSensingWelder : IWeldingMachine
{
    /// <summary>When the touch signal was last sampled, in <see cref="System.Diagnostics.Stopwatch"/> ticks.</summary>
    long LastSampleTimestamp { get; }
    /// <summary>Whether the welder reports touch sensing on.</summary>
    bool TouchSensingActive { get; }
    Task<bool> ReadTouchAsync(TimeSpan timeout, CancellationToken ct);
    Task<bool> WaitForTouchAsync(TimeSpan timeout, CancellationToken ct);
    Task ArmTouchSensingAsync(TimeSpan timeout, CancellationToken ct);
    Task DisarmTouchSensingAsync(CancellationToken ct);
}

public enum TouchSensingLostReason
{
    ConfigurationChanged,
    DeviceChanged,
}

public class TouchSensingException : Exception
{
    public TouchSensingException(string message) : base(message) { }
}

public sealed class TouchSensingNotReadyException(string reason) : TouchSensingException("Touch sensing is not ready: " + reason)
{
    public string Reason { get; } = reason;
}

public sealed class TouchSignalStaleException(string message) : TouchSensingException(message);

public sealed class TouchSensingLostException(TouchSensingLostReason reason, string message) : TouchSensingException(message)
{
    public TouchSensingLostReason Reason { get; } = reason;
}
