// Stand-in for the device SDK (RocketWelder.SDK.Runtime and .AdaptivePoints), which no registry
// serves: the program context a run is given, and the adaptive points it resolves.
using EvraNix.Drawing;
using Microsoft.Extensions.Logging;
using RocketWelder.SDK.Abstractions;

namespace RocketWelder.SDK.Runtime
{
    /// <summary>What a running program is given: its run, its logger and the cell's devices.</summary>
    public interface IProgramContext
    {
        RunId RunId { get; }
        bool IsDryRun { get; }
        ILogger Logger { get; }
        T? GetDevice<T>() where T : class;
        T GetRequiredDevice<T>() where T : class;
    }
}

namespace RocketWelder.SDK.AdaptivePoints
{
    /// <summary>The outcome of resolving an adaptive point.</summary>
    public abstract record AdaptResult
    {
        /// <summary>The point was found at <paramref name="Pose"/>.</summary>
        public sealed record Ok(Pose3<double> Pose) : AdaptResult;
    }

    /// <summary>A named feature of the part that the cell can locate.</summary>
    public interface IAdaptivePoint
    {
        /// <summary>The last settled result, or null while none has settled.</summary>
        AdaptResult? Current { get; }
        /// <summary>Locates the feature now.</summary>
        Task<AdaptResult?> ResolveAsync(CancellationToken ct);
    }

    public interface IAdaptivePointService
    {
        IAdaptivePoint? Get(string name);
    }
}
