using System;

namespace forever.Terrain
{
    /// <summary>Spring–damper float model for floating objects bobbing on the water
    /// surface.</summary>
    public static class BuoyancyModel
    {
        /// <summary>Restoring stiffness, 1/s².</summary>
        public const double Stiffness = 18.0;

        /// <summary>Vertical damping, 1/s.</summary>
        public const double Damping = 5.0;

        /// <summary>Pitch/roll smoothing rate toward the hull normal, 1/s.</summary>
        public const double TiltResponse = 4.0;

        /// <summary>Advances the state one frame. Sample points are XZ offsets from the
        /// querying centroid.</summary>
        public static BuoyancyState Step(BuoyancyState state, double dt,
            double[] sampleX, double[] sampleZ, double[] surface, double[] ground, double draft)
        {
            int n = sampleX.Length;
            if (n == 0 || surface.Length != n || ground.Length != n || sampleZ.Length != n)
                throw new ArgumentException("Sample arrays differ in length.");
            // A negative step becomes zero motion, and a long frame cannot overshoot the spring
            // integration.
            dt = Math.Min(Math.Max(dt, 0.0), 0.1); // hitch cap

            double yAvg = 0, gAvg = 0, xAvg = 0, zAvg = 0;
            for (int i = 0; i < n; i++)
            {
                yAvg += surface[i]; gAvg += ground[i]; xAvg += sampleX[i]; zAvg += sampleZ[i];
            }
            yAvg /= n; gAvg /= n; xAvg /= n; zAvg /= n;

            // Least-squares plane pitch/roll over the offset samples.
            double sxx = 0, szz = 0, sxy = 0, szy = 0;
            for (int i = 0; i < n; i++)
            {
                double ox = sampleX[i] - xAvg, oz = sampleZ[i] - zAvg, dy = surface[i] - yAvg;
                sxx += ox * ox; szz += oz * oz; sxy += ox * dy; szy += oz * dy;
            }
            // Slopes are fitted per axis, and the near-zero guard keeps an axis level when all
            // samples share one coordinate. RectangularHull offsets have a zero x·z cross term, so
            // these match a joint plane fit.
            double pitch = szz > 1e-9 ? Math.Atan(szy / szz) : 0.0;
            double roll = sxx > 1e-9 ? -Math.Atan(sxy / sxx) : 0.0;

            double target = yAvg - draft;
            double floor = gAvg;
            // Grounded when mean ground lies above the float height. For example, surface 10 with
            // draft 0.6 gives a target of 9.4, so ground at 9.6 grounds the object.
            state.Grounded = floor > target;
            if (state.Grounded)
            {
                state.Height = floor;
                state.VerticalVelocity = 0.0;
                pitch = 0.0; roll = 0.0;
            }
            else
            {
                // The damping ratio is 5 / (2·√18) ≈ 0.59, so the float overshoots and bobs before
                // settling. Velocity updates before position.
                double accel = Stiffness * (target - state.Height) - Damping * state.VerticalVelocity;
                state.VerticalVelocity += accel * dt;
                state.Height += state.VerticalVelocity * dt;
                if (state.Height < floor)
                {
                    state.Height = floor;
                    state.VerticalVelocity = Math.Max(0.0, state.VerticalVelocity);
                }
            }

            // This easing is frame-rate independent. A dt of 0.1 moves about 33% of the way toward
            // the target tilt.
            double blend = 1.0 - Math.Exp(-TiltResponse * dt);
            state.Pitch += (pitch - state.Pitch) * blend;
            state.Roll += (roll - state.Roll) * blend;
            return state;
        }

        /// <summary>Offsets for a sampling hull: centroid plus the four corners of the
        /// footprint (x/z = width/length offsets).</summary>
        public static void RectangularHull(double width, double length,
            out double[] x, out double[] z)
        {
            double hw = width * 0.5, hl = length * 0.5;
            x = new[] { 0.0, -hw, hw, -hw, hw };
            z = new[] { 0.0, -hl, -hl, hl, hl };
        }
    }
}
