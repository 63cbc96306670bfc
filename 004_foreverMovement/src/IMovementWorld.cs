using System.Collections.Generic;
using forever.Terrain;

namespace forever.Movement
{
    public struct MovementObstacle
    {
        public Vec3d Position;
        public double Radius;
    }

    /// <summary>
    /// Read-only shared collision metadata.
    /// </summary>
    public interface IMovementWorld
    {
        /// <summary>
        /// Radius of the ground along a direction from the planet center.
        /// </summary>
        double SurfaceRadius(Vec3d direction);
        double WaterSurfaceRadius(Vec3d direction);
        /// <summary>
        /// Results go into a list that the caller supplies.
        /// </summary>
        void Obstacles(Vec3d position, double radius, List<MovementObstacle> result);
    }

    /// <summary>Optional structure channel kept outside the stable terrain contract.</summary>
    public interface IMovementStructures
    {
        /// <summary>
        /// False when no structure top supports the position.
        /// </summary>
        bool TrySupport(Vec3d position, double reach, out double radius);
        void Solids(Vec3d position, double radius, List<MovementSolid> result);
    }
}
