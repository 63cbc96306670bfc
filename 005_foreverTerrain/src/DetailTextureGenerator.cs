using System;
using System.Threading.Tasks;

namespace forever.Terrain
{
    /// <summary>Deterministic surface-material detail-map generator: tileable fBm/Worley primitives,
    /// separated into the detail A (grass/soil/sand/stone) and detail B (snow/breakup mask)
    /// maps. Fully seeded (fixed octaves, integer lattice hashing, no library noise),
    /// so the same parameters give the same maps; no stored bitmaps of the generated textures.</summary>
    public static class DetailTextureGenerator
    {
        public const int Version = 1;

        public static void Generate(int size, out byte[] detailA, out byte[] detailB)
        {
            // For a power of two, size & (size - 1) is zero.
            if (size < 16 || (size & (size - 1)) != 0) throw new ArgumentException("size must be a power of two >= 16", "size");
            // RGBA, four bytes per pixel, rows in order.
            detailA = new byte[size * size * 4];
            detailB = new byte[size * size * 4];
            // C# lambdas cannot capture out parameters, hence these local aliases.
            byte[] detailA2 = detailA, detailB2 = detailB;
            // Each task writes only its own row's disjoint byte range, so no locking is needed.
            Parallel.For(0, size, y =>
            {
                for (int x = 0; x < size; x++)
                {
                    // u and v run over [0, 1) and never reach 1, so the last texel does not repeat
                    // the first and the map tiles seamlessly.
                    double u = x / (double)size, v = y / (double)size;
                    int i = (y * size + x) * 4;
                    // Detail A: mask channels — grass breakup, soil patchwork, sand ripple/grain, stone cracking.
                    detailA2[i] = ToByte(Grass(u, v));
                    detailA2[i + 1] = ToByte(Soil(u, v));
                    detailA2[i + 2] = ToByte(Sand(u, v));
                    detailA2[i + 3] = ToByte(Stone(u, v));
                    // Detail B: snow breakup mask, a breakup noise and constant filler channels.
                    detailB2[i] = ToByte(Snow(u, v));
                    // ToByte clamps, so noise outside [0, 1] saturates rather than wrapping.
                    detailB2[i + 1] = ToByte(0.5 + 0.5 * Fbm(u, v, 2, 5, 11));
                    detailB2[i + 2] = 128;
                    detailB2[i + 3] = 255;
                }
            });
        }

        static double Grass(double u, double v)
        {
            double pat = Fbm(u, v, 4, 4, 1);                          // coloured breakup regions
            // Every frequency here equals its lattice period, and the domain warp is itself
            // tileable, so each pattern repeats exactly once per texture.
            double rows = Noise(u * 64 + 0.3 * Noise(u * 8, v * 8, 8, 8, 3), v * 16, 64, 16, 2);   // anisotropic blades
            double flow = Fbm(u, v, 64, 2, 4);
            return 0.5 + 0.16 * pat + 0.20 * rows + 0.08 * flow;
        }

        static double Soil(double u, double v)
        {
            double macro = Fbm(u, v, 8, 5, 21);                       // local brightness/colour patchwork
            double f1, f2, border;
            Worley(u, v, 24, 22, out f1, out f2);                     // cracks/crust at cell borders
            border = 1 - Smooth(0, 0.22, f1);
            return 0.5 + 0.22 * macro + 0.18 * border;
        }

        static double Sand(double u, double v)
        {
            double drift = Fbm(u, v, 4, 3, 31);
            // The integer 12 keeps whole ripple cycles across v, so the sine tiles.
            double ripples = Math.Sin(2 * Math.PI * (12 * v + 1.5 * drift));
            double grain = Noise(u * 128, v * 128, 128, 128, 32);
            return 0.5 + 0.10 * ripples + 0.07 * grain + 0.06 * Fbm(u, v, 8, 3, 33);
        }

        static double Stone(double u, double v)
        {
            double f1, f2;
            Worley(u, v, 6, 41, out f1, out f2);
            double cracks = Smooth(0, 0.08, f2 - f1);                 // crack network between plates
            double lichen = Fbm(u, v, 8, 6, 42);
            return 0.38 + 0.18 * cracks + 0.22 * lichen + 0.06 * Noise(u * 64, v * 64, 64, 64, 43);
        }

        static double Snow(double u, double v)
        {
            return 0.5 + 0.12 * Fbm(u, v, 4, 4, 51) + 0.04 * Noise(u * 128, v * 128, 128, 128, 52);
        }

        static byte ToByte(double value) { return (byte)Math.Round(255.0 * Math.Max(0, Math.Min(1, value))); }

        static double Smooth(double e0, double e1, double x)
        {
            double t = Math.Max(0, Math.Min(1, (x - e0) / (e1 - e0)));
            return t * t * (3 - 2 * t);
        }

        /// <summary>Fixed-octave tileable fractal Brownian motion.</summary>
        public static double Fbm(double u, double v, int frequency, int octaves, int stream)
        {
            double sum = 0, amplitude = 1, norm = 0;
            int f = frequency;
            for (int octave = 0; octave < octaves; octave++)
            {
                // Doubling f keeps each octave periodic over the tile. The 7919 stride gives each
                // octave its own hash stream.
                sum += amplitude * Noise(u * f, v * f, f, f, stream + octave * 7919);
                norm += amplitude;
                amplitude *= 0.5;
                f *= 2;
            }
            // Dividing by the summed amplitudes keeps the range independent of octave count. For
            // example, four octaves give norm 1.875.
            return sum / norm;
        }

        /// <summary>Tileable 2D Perlin gradient noise over a px-by-py integer lattice.</summary>
        public static double Noise(double x, double y, int px, int py, int stream)
        {
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
            double fx = x - ix, fy = y - iy;
            // Quintic fade for first and second derivatives continuity.
            double ux = fx * fx * fx * (fx * (fx * 6 - 15) + 10);
            double uy = fy * fy * fy * (fy * (fy * 6 - 15) + 10);
            double n00 = Gradient(ix, iy, px, py, stream, fx, fy);
            double n10 = Gradient(ix + 1, iy, px, py, stream, fx - 1, fy);
            double n01 = Gradient(ix, iy + 1, px, py, stream, fx, fy - 1);
            double n11 = Gradient(ix + 1, iy + 1, px, py, stream, fx - 1, fy - 1);
            double a = n00 + (n10 - n00) * ux, b = n01 + (n11 - n01) * ux;
            // The 1.4 factor widens the interpolated gradient noise toward the full byte range.
            return 1.4 * (a + (b - a) * uy);
        }

        static double Gradient(int ix, int iy, int px, int py, int stream, double dx, double dy)
        {
            // Wrapping lattice coordinates with Mod makes corner px coincide with corner 0, which
            // is what makes the noise tile.
            double angle = 2 * Math.PI * Hash01(Mod(ix, px), Mod(iy, py), stream);
            return Math.Cos(angle) * dx + Math.Sin(angle) * dy;
        }

        /// <summary>2D Worley/cellular distances: distances to the nearest (f1) and second-nearest (f2)
        /// feature points on a tileable cells-by-cells lattice.</summary>
        public static void Worley(double u, double v, int cells, int stream, out double f1, out double f2)
        {
            double x = u * cells, y = v * cells;
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
            // MaxValue guarantees the first checked cell replaces both distances.
            f1 = f2 = double.MaxValue;
            // One jittered point per cell, so the 3 x 3 neighbourhood covers the nearest two.
            for (int nj = -1; nj <= 1; nj++)
            {
                for (int ni = -1; ni <= 1; ni++)
                {
                    int cx = ix + ni, cy = iy + nj;
                    double px = cx + Hash01(Mod(cx, cells), Mod(cy, cells), stream);
                    double py = cy + Hash01(Mod(cx, cells), Mod(cy, cells), stream + 1);
                    double d = Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
                    if (d < f1) { f2 = f1; f1 = d; }
                    else if (d < f2) f2 = d;
                }
            }
        }

        /// <summary>
        /// C# % keeps the sign of a, so a second pass is needed. For example, Mod(-1, 8) = 7.
        /// </summary>
        static int Mod(int a, int m) { return ((a % m) + m) % m; }

        /// <summary>Deterministic integer hash onto [0, 1): fixed xxhash-style mixing — no Random semantics.</summary>
        static double Hash01(int x, int y, int stream)
        {
            unchecked
            {
                // * binds tighter than ^, so three wrapped products are XORed. The uint casts make
                // negative coordinates hash as distinct values.
                ulong h = (uint)x * 0x9E3779B185EBCA87UL ^ (uint)y * 0xC2B2AE3D27D4EB4FUL ^ (uint)stream * 0x165667B19E3779F9UL;
                h = (h ^ (h >> 33)) * 0xFF51AFD7ED558CCDUL;
                h = (h ^ (h >> 33)) * 0xC4CEB9FE1A85EC53UL;
                h ^= h >> 33;
                // The top 53 bits scaled by 2^-53 give a double in [0, 1) that can never equal 1.
                return (h >> 11) * (1.0 / 9007199254740992.0);
            }
        }
    }
}
