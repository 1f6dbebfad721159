using EvraNix.Drawing;

namespace EvraNix.Automation.ProgramModel;

public static partial class AdaptRuntime
{
    private readonly partial struct PlaneFrameMap
    {
        /// <summary>A world point in the measured plane's own coordinates, depth included.</summary>
        public Vector3<double> ToLocal(Point3<double> p)
        {
            var (x, y, z) = _rotation.MulT(p.X - _origin.X, p.Y - _origin.Y, p.Z - _origin.Z);
            return new Vector3<double>(x, y, z);
        }

        /// <summary>
        /// A fit given in world as the same fit in the plane: its slide at the frame's origin taken
        /// into the plane, the same turn.
        /// </summary>
        public PlanarFit ToLocalFit(PlanarFit world)
        {
            var at = world.Apply(_origin);
            var (x, y, _) = _rotation.MulT(at.X - _origin.X, at.Y - _origin.Y, 0.0);
            return PlanarFit.FromComponents(x, y, world.RotationDegrees);
        }
    }
}
