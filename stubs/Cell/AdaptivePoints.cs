// Stand-in for the cell's adaptive point service: it locates a named feature of the part at the
// pose the cell's builder says the feature is at now.
using EvraNix.Drawing;
using RocketWelder.SDK.AdaptivePoints;

namespace EvraNix.Automation.StandIn;

/// <summary>Adaptive points whose poses are set by whoever builds the cell.</summary>
public sealed class StandInAdaptivePoints : IAdaptivePointService
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Pose3<double>> _poses = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Point> _points = new(StringComparer.Ordinal);

    /// <summary>Records where the feature <paramref name="name"/> is now.</summary>
    public void Set(string name, Pose3<double> pose)
    {
        lock (_gate)
            _poses[name] = pose;
    }

    /// <summary>The point named <paramref name="name"/>, or null when it was never set.</summary>
    public IAdaptivePoint? Get(string name)
    {
        lock (_gate)
        {
            if (!_poses.ContainsKey(name))
                return null;
            if (!_points.TryGetValue(name, out var point))
                _points[name] = point = new Point(this, name);
            return point;
        }
    }

    private Pose3<double> PoseOf(string name)
    {
        lock (_gate)
            return _poses[name];
    }

    /// <summary>One named feature; resolving reads where it is now.</summary>
    private sealed class Point(StandInAdaptivePoints service, string name) : IAdaptivePoint
    {
        private AdaptResult? _current;

        public AdaptResult? Current => Volatile.Read(ref _current);

        public Task<AdaptResult?> ResolveAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            AdaptResult result = new AdaptResult.Ok(service.PoseOf(name));
            Volatile.Write(ref _current, result);
            return Task.FromResult<AdaptResult?>(result);
        }
    }
}
