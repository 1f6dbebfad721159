// Stand-in for the part on the cell's table: a solid block the welding wire touches when the
// robot's tool centre point is inside it.
namespace EvraNix.Automation.StandIn;

/// <summary>
/// A solid block over the footprint [MinX, MaxX] × [MinY, MaxY] whose top is
/// z = Z0 + SlopeX·x + SlopeY·y and whose bottom is <paramref name="BottomZ"/>; millimetres.
/// </summary>
public sealed record Part(double MinX, double MaxX, double MinY, double MaxY, double Z0,
                          double SlopeX = 0, double SlopeY = 0, double BottomZ = double.NegativeInfinity)
{
    /// <summary>Whether the point is inside the block, its faces included.</summary>
    public bool Contains(double x, double y, double z) =>
        x >= MinX && x <= MaxX && y >= MinY && y <= MaxY
        && z <= Z0 + SlopeX * x + SlopeY * y && z >= BottomZ;
}
