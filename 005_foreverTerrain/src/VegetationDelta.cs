/*
 * Records a change to one vegetation instance and computes a planted seedling's growth scale.
 */
using System;

namespace forever.Terrain
{
    public struct VegetationDelta
    {
        public const int PlantedIndexBase = 1048576;
        public const float SeedlingScale = 0.15f;

        public Guid Id;
        public ChunkKey Cell;
        public VegetationLayer Layer;
        public int Index;
        public VegetationDeltaState State;
        public short Species;
        public Vec3d Position;
        public float Scale;
        public long PlantedAt;
        public long MatureAt;
        public long RespawnAt;

        /// <summary>
        /// A planted, still-maturing instance grows linearly from 0.15 at PlantedAt to 1 at
        /// MatureAt. Example: planted at 100, mature at 200, now 150 gives 0.575. Times before
        /// PlantedAt clamp to 0.15.
        /// </summary>
        public float Growth(long now)
        {
            if (State != VegetationDeltaState.Planted || MatureAt <= PlantedAt ||
                now >= MatureAt)
            {
                return 1f;
            }
            double progress = Math.Max(0,
                (double)(now - PlantedAt) / (MatureAt - PlantedAt));
            return (float)(SeedlingScale + (1 - SeedlingScale) * progress);
        }

        public bool IsGrowing(long now)
        {
            return State == VegetationDeltaState.Planted && now < MatureAt;
        }
    }
}
