/*
 * Holds the settings of a generated planet, checks that they are usable and turns them to and from
 * a fixed binary layout. ToBytes writes a version byte and then every numeric field in a set
 * order. FromBytes reads them back in the same order, refuses any other version and any short or
 * over-long payload, then runs Validate. Reader and argument errors come out as
 * InvalidDataException. TerrainDetails is not in the bytes, so any layout change must be made the
 * same way in both methods.
 */
using System;
using System.Globalization;
using System.IO;

namespace forever.Terrain
{
    /// <summary>
    /// Everything that fixes a generated planet. The server sends <see cref="ToBytes"/> as the
    /// WorldParameters packet payload; the hydrology cache key hashes the same bytes. Non-positive
    /// PlateCount, OceanFraction and BoundaryWidth let the generator choose.
    /// </summary>
    public sealed class WorldParameters
    {
        /// <summary>
        /// First byte of every payload; FromBytes refuses any other value before reading further.
        /// </summary>
        private const byte FormatVersion = 1;

        public TerrainMode Mode = TerrainMode.ProceduralPlanet;
        public int Seed;
        /// <summary>Planet radius in metres.</summary>
        public double Radius = 97000.0;
        public double SeaLevel;
        public double ReliefScale = 1.0;
        public double TectonicStrength = 1.0;
        /// <summary>Biome region size and blend width in metres.</summary>
        public double RegionSize = 2000.0;
        public double RegionBlend = 200.0;
        public int PlateCount;
        public double OceanFraction;
        public double BoundaryWidth;
        /// <summary>Largest hydrology cell in square metres, and the lattice depth cap.</summary>
        public double HydrologyCellArea = 250000.0;
        public int HydrologyMaxDepth = 8;
        /// <summary>Quads per chunk edge, and the chunk depths of render meshes and colliders.</summary>
        public int PatchSegments = 16;
        public int RenderDepth = 11;
        public int ColliderDepth = 13;

        /// <summary>Imported nature assets and biome model; carried beside the payload, not in it.</summary>
        public TerrainDetailsDocument? TerrainDetails { get; set; }

        public void Validate()
        {
            if (!Enum.IsDefined(typeof(TerrainMode), Mode)) throw new ArgumentOutOfRangeException(nameof(Mode));
            // The negated form also rejects NaN, since every comparison with NaN is false; a NaN
            // Radius fails here before the finite check.
            if (!(Radius > 0.0) || !(RegionSize > 0.0) || !(HydrologyCellArea > 0.0))
                throw new ArgumentOutOfRangeException(nameof(Radius), "Radius, region size and hydrology cell area must be positive.");
            // Positive infinity passes the test above, so it is caught here. SeaLevel and
            // OceanFraction may still be negative.
            foreach (double value in new[] { SeaLevel, ReliefScale, TectonicStrength, RegionSize, RegionBlend,
                         OceanFraction, BoundaryWidth, HydrologyCellArea })
                if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("World parameters must be finite.");
            if (ReliefScale < 0.0 || TectonicStrength < 0.0 || RegionBlend < 0.0)
                throw new ArgumentOutOfRangeException(nameof(ReliefScale));
            // Inclusive range 0 to 12.
            if (HydrologyMaxDepth < 0 || HydrologyMaxDepth > 12) throw new ArgumentOutOfRangeException(nameof(HydrologyMaxDepth));
            // Both depths must lie in 0 to ChunkKey.MaxDepth inclusive, and a chunk edge needs at
            // least one quad.
            if (PatchSegments < 1 || RenderDepth < 0 || RenderDepth > ChunkKey.MaxDepth
                || ColliderDepth < 0 || ColliderDepth > ChunkKey.MaxDepth)
                throw new ArgumentOutOfRangeException(nameof(PatchSegments));
        }

        public byte[] ToBytes()
        {
            using var stream = new MemoryStream();
            // Disposing the writer flushes it before ToArray; ToArray still works after the stream
            // is closed.
            using (var writer = new BinaryWriter(stream))
            {
                // BinaryWriter writes little-endian. The layout is version 1 byte, mode 1, seed 4,
                // six doubles 48, PlateCount 4, two doubles 16, cell area 8 and four ints 16, for
                // 98 bytes in all.
                writer.Write(FormatVersion); writer.Write((byte)Mode); writer.Write(Seed);
                writer.Write(Radius); writer.Write(SeaLevel); writer.Write(ReliefScale);
                writer.Write(TectonicStrength); writer.Write(RegionSize); writer.Write(RegionBlend);
                writer.Write(PlateCount); writer.Write(OceanFraction); writer.Write(BoundaryWidth);
                writer.Write(HydrologyCellArea); writer.Write(HydrologyMaxDepth);
                writer.Write(PatchSegments); writer.Write(RenderDepth); writer.Write(ColliderDepth);
            }
            return stream.ToArray();
        }

        /// <summary>Reads a payload written by <see cref="ToBytes"/>; a foreign version, a short
        /// or long payload and invalid values are refused.</summary>
        public static WorldParameters FromBytes(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            var reader = new BinaryReader(new MemoryStream(data, false));
            try
            {
                // An empty array throws EndOfStreamException here, which is reported as truncated.
                if (reader.ReadByte() != FormatVersion) throw new InvalidDataException("unknown world parameters version");
                // Initializers run in textual order, so the reads follow the written layout. An
                // undefined mode byte is caught by Validate.
                var parameters = new WorldParameters
                {
                    Mode = (TerrainMode)reader.ReadByte(), Seed = reader.ReadInt32(),
                    Radius = reader.ReadDouble(), SeaLevel = reader.ReadDouble(), ReliefScale = reader.ReadDouble(),
                    TectonicStrength = reader.ReadDouble(), RegionSize = reader.ReadDouble(), RegionBlend = reader.ReadDouble(),
                    PlateCount = reader.ReadInt32(), OceanFraction = reader.ReadDouble(), BoundaryWidth = reader.ReadDouble(),
                    HydrologyCellArea = reader.ReadDouble(), HydrologyMaxDepth = reader.ReadInt32(),
                    PatchSegments = reader.ReadInt32(), RenderDepth = reader.ReadInt32(), ColliderDepth = reader.ReadInt32()
                };
                // Every field has a fixed size, so a valid payload ends exactly at its length, 98
                // bytes.
                if (reader.BaseStream.Position != data.Length) throw new InvalidDataException("trailing world parameters bytes");
                // ArgumentOutOfRangeException derives from ArgumentException, so range failures
                // are wrapped by the second catch.
                parameters.Validate();
                return parameters;
            }
            catch (EndOfStreamException e) { throw new InvalidDataException("truncated world parameters", e); }
            catch (ArgumentException e) { throw new InvalidDataException("invalid world parameters", e); }
        }

        /// <summary>
        /// The invariant culture keeps decimal points the same on every locale. Depths print as
        /// render/collider followed by x and the segment count.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "{0} seed {1}, radius {2} m, sea level {3} m, relief {4}, tectonics {5}, plates {6}, depths {7}/{8}x{9}",
            Mode, Seed, Radius, SeaLevel, ReliefScale, TectonicStrength, PlateCount, RenderDepth, ColliderDepth, PatchSegments);
    }
}
