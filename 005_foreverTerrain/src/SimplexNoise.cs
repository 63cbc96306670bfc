using System;

namespace forever.Terrain;

/// <summary>
/// Small deterministic PRNG (splitmix64). Used instead of System.Random so that
/// terrain is identical across runtimes and platforms for a given seed.
/// </summary>
public struct SplitMix64
{
	private ulong state;

	public SplitMix64(ulong seed)
	{
		state = seed;
	}

	public ulong NextULong()
	{
		ulong z = state += 0x9E3779B97F4A7C15UL;
		z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
		z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
		return z ^ (z >> 31);
	}

	/// <summary>
	/// The top 53 bits fill the double mantissa, giving values in [0, 1).
	/// </summary>
	public double NextDouble() => (NextULong() >> 11) * (1.0 / (1UL << 53));

	/// <summary>
	/// exclusiveMax must be positive. Zero throws DivideByZeroException.
	/// </summary>
	public int NextInt(int exclusiveMax) => (int)(NextULong() % (ulong)exclusiveMax);

	/// <summary>
	/// The seed goes in the high word and the scrambled stream is mixed in, so each stream starts
	/// from its own state.
	/// </summary>
	public static ulong Mix(int seed, int stream)
		=> ((ulong)(uint)seed << 32) ^ (((uint)stream) * 0x9E3779B1UL);
}

/// <summary>
/// Classic 3D simplex noise. Each instance owns its own permutation table derived
/// from the world seed, so different features never share the same pattern.
/// </summary>
public sealed class SimplexNoise
{
	// Classic gradients only use elements from {-1, 0, 1}.
	private static readonly int[] Grad3 =
	{
		 1,  1,  0,  -1,  1,  0,   1, -1,  0,  -1, -1,  0,
		 1,  0,  1,  -1,  0,  1,   1,  0, -1,  -1,  0, -1,
		 0,  1,  1,   0, -1,  1,   0,  1, -1,   0, -1, -1,
	};

	/// <summary>
	/// These are the 3D skew and unskew factors between simplex and cubic grids.
	/// </summary>
	private const double F3 = 1.0 / 3.0;
	private const double G3 = 1.0 / 6.0;

	/// <summary>
	/// The doubled table lets indices reach 511 (255 + 1 + 255) without wrapping.
	/// </summary>
	private readonly byte[] perm = new byte[512];
	/// <summary>
	/// Grad3 holds 12 gradients, hence the modulo 12.
	/// </summary>
	private readonly byte[] permMod12 = new byte[512];

	public SimplexNoise(int seed, int stream)
	{
		var source = new byte[256];
		for (int i = 0; i < 256; i++)
			source[i] = (byte)i;

		// Fisher-Yates shuffle of the permutation table, seeded deterministically.
		var random = new SplitMix64(SplitMix64.Mix(seed, stream));
		for (int i = 255; i > 0; i--)
		{
			int j = random.NextInt(i + 1);
			(source[i], source[j]) = (source[j], source[i]);
		}

		for (int i = 0; i < 512; i++)
		{
			perm[i] = source[i & 255];
			permMod12[i] = (byte)(perm[i] % 12);
		}
	}

	/// <summary>Samples the noise field at a single 3D point, result in roughly [-1, 1].</summary>
	public double Sample(double xin, double yin, double zin)
	{
		double s = (xin + yin + zin) * F3;
		int i = FastFloor(xin + s);
		int j = FastFloor(yin + s);
		int k = FastFloor(zin + s);

		double t = (i + j + k) * G3;
		double x0 = xin - (i - t);
		double y0 = yin - (j - t);
		double z0 = zin - (k - t);

		int i1, j1, k1, i2, j2, k2;
		if (x0 >= y0)
		{
			if (y0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
			else if (x0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 0; k2 = 1; }
			else { i1 = 0; j1 = 0; k1 = 1; i2 = 1; j2 = 0; k2 = 1; }
		}
		else
		{
			if (y0 < z0) { i1 = 0; j1 = 0; k1 = 1; i2 = 0; j2 = 1; k2 = 1; }
			else if (x0 < z0) { i1 = 0; j1 = 1; k1 = 0; i2 = 0; j2 = 1; k2 = 1; }
			else { i1 = 0; j1 = 1; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
		}

		double x1 = x0 - i1 + G3;
		double y1 = y0 - j1 + G3;
		double z1 = z0 - k1 + G3;
		double x2 = x0 - i2 + 2.0 * G3;
		double y2 = y0 - j2 + 2.0 * G3;
		double z2 = z0 - k2 + 2.0 * G3;
		double x3 = x0 - 1.0 + 3.0 * G3;
		double y3 = y0 - 1.0 + 3.0 * G3;
		double z3 = z0 - 1.0 + 3.0 * G3;

		int ii = i & 255, jj = j & 255, kk = k & 255;

		double n0 = Corner(permMod12[ii + perm[jj + perm[kk]]], x0, y0, z0);
		double n1 = Corner(permMod12[ii + i1 + perm[jj + j1 + perm[kk + k1]]], x1, y1, z1);
		double n2 = Corner(permMod12[ii + i2 + perm[jj + j2 + perm[kk + k2]]], x2, y2, z2);
		double n3 = Corner(permMod12[ii + 1 + perm[jj + 1 + perm[kk + 1]]], x3, y3, z3);

		// This scale brings the sum to roughly [-1, 1].
		return 32.0 * (n0 + n1 + n2 + n3);
	}

	private static double Corner(int gi, double x, double y, double z)
	{
		// Each corner contributes only within squared radius 0.6, with a t⁴ falloff.
		double t = 0.6 - x * x - y * y - z * z;
		if (t < 0.0)
			return 0.0;
		t *= t;
		int g = gi * 3;
		return t * t * (Grad3[g] * x + Grad3[g + 1] * y + Grad3[g + 2] * z);
	}

	private static int FastFloor(double x)
	{
		// Truncation rounds toward zero, so negatives are stepped down: −1.5 becomes −2.
		int xi = (int)x;
		return x < xi ? xi - 1 : xi;
	}

	/// <summary>Convenience overload accepting a unit or non-unit direction vector.</summary>
	public double Sample(Vec3d p) => Sample(p.X, p.Y, p.Z);

	/// <summary>Fractal Brownian motion: summed octaves of decreasing amplitude/frequency.</summary>
	public double Fbm(Vec3d p, int octaves, double lacunarity = 2.0, double gain = 0.5)
	{
		double sum = 0, amplitude = 1, total = 0, frequency = 1;
		for (int i = 0; i < octaves; i++)
		{
			// Per-octave offsets decorrelate the octaves. octaves must be at least 1, or total
			// stays zero.
			sum += amplitude * Sample(p.X * frequency + i * 17.13, p.Y * frequency - i * 9.71, p.Z * frequency + i * 3.37);
			total += amplitude;
			amplitude *= gain;
			frequency *= lacunarity;
		}

		// Dividing by total amplitude keeps the range independent of the octave count.
		return sum / total;
	}

	/// <summary>Like Fbm, but folds each octave toward zero for billowy, cumulus-like relief.</summary>
	public double Billow(Vec3d p, int octaves, double lacunarity = 2.0, double gain = 0.5)
	{
		double sum = 0, amplitude = 1, total = 0, frequency = 1;
		for (int i = 0; i < octaves; i++)
		{
			double n = Sample(p.X * frequency + i * 17.13, p.Y * frequency - i * 9.71, p.Z * frequency + i * 3.37);
			// 2|n| − 1 maps the folded octave back to [-1, 1].
			sum += amplitude * (2.0 * Math.Abs(n) - 1.0);
			total += amplitude;
			amplitude *= gain;
			frequency *= lacunarity;
		}

		return sum / total;
	}

	/// <summary>Produces sharp ridges by folding noise and weighting octaves by coherence.</summary>
	public double Ridged(Vec3d p, int octaves, double lacunarity = 2.0, double gain = 0.5)
	{
		double sum = 0, amplitude = 1, total = 0, frequency = 1, weight = 1;
		for (int i = 0; i < octaves; i++)
		{
			double n = 1.0 - Math.Abs(Sample(p.X * frequency + i * 17.13, p.Y * frequency - i * 9.71, p.Z * frequency + i * 3.37));
			n *= n;
			// Each octave is damped by the previous one's strength, so fine ridges appear mainly
			// on larger crests. The result lies in [0, 1].
			n *= weight;
			weight = Math.Min(1.0, Math.Max(0.0, n * 2.0));
			sum += amplitude * n;
			total += amplitude;
			amplitude *= gain;
			frequency *= lacunarity;
		}

		return sum / total;
	}

	/// <summary>Domain-warped fbm for softer, more organic patterns such as dune fields.</summary>
	public double Warped(Vec3d p, int octaves, double warpStrength, double lacunarity = 2.0, double gain = 0.5)
	{
		// Three offset fields give independent warp components.
		var warp = new Vec3d(
			Fbm(new Vec3d(p.X + 5.2, p.Y + 1.3, p.Z - 2.8), 2, 2.0, 0.5),
			Fbm(new Vec3d(p.X - 1.7, p.Y + 9.2, p.Z + 4.1), 2, 2.0, 0.5),
			Fbm(new Vec3d(p.X + 8.3, p.Y - 2.8, p.Z + 7.7), 2, 2.0, 0.5));
		return Fbm(p + warp * warpStrength, octaves, lacunarity, gain);
	}
}
