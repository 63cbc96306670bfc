using System;
using System.Globalization;
using System.IO;

namespace forever.Terrain
{
    /// <summary>
    /// World time: elapsed hours since the first spring equinox at midnight on longitude 0,
    /// advanced at a normal rate or, while a fast-forward is pending, at the fast rate. Y is the
    /// polar axis; the sun stands over the longitude where it is noon, at the declination the
    /// axial tilt gives for the day of the year. The server sends <see cref="ToBytes"/> as the
    /// WorldTime packet payload.
    /// </summary>
    public sealed class WorldClock
    {
        public const double HoursPerDay = 24.0;
        public const int DaysPerYear = 120;
        /// <summary>Days from new moon to new moon.</summary>
        public const double LunarMonthDays = 29.5;
        private const byte FormatVersion = 1;

        public double ElapsedHours { get; set; }
        /// <summary>World hours per real second at normal speed.</summary>
        public double NormalHoursPerSecond { get; set; } = 1.0 / 120.0;
        /// <summary>World hours per real second while fast-forwarding.</summary>
        public double FastForwardHoursPerSecond { get; set; } = 1.0;
        public double FastForwardRemainingHours { get; set; }
        public double PlayerSpeedFactor { get; set; } = 1.0;
        /// <summary>Offset of the server's simulated wall clock, in milliseconds.</summary>
        public long SimulationOffsetMs { get; set; }
        public double AxialTiltDegrees { get; set; } = 23.44;
        /// <summary>Weather forced everywhere, or null.</summary>
        public WeatherKind? WeatherOverride { get; set; }

        public bool IsFastForwarding => FastForwardRemainingHours > 0.0;
        public double EffectiveHoursPerSecond => IsFastForwarding ? FastForwardHoursPerSecond : NormalHoursPerSecond;

        /// <summary>Advances by real seconds; a fast-forward ends exactly at its target and the
        /// rest of the step runs at the normal rate.</summary>
        public void Advance(double seconds)
        {
            if (!(seconds > 0.0)) return;
            if (IsFastForwarding && FastForwardHoursPerSecond > 0.0)
            {
                double hours = Math.Min(FastForwardRemainingHours, seconds * FastForwardHoursPerSecond);
                ElapsedHours += hours;
                FastForwardRemainingHours -= hours;
                seconds -= hours / FastForwardHoursPerSecond;
                if (FastForwardRemainingHours > 0.0) return;
                FastForwardRemainingHours = 0.0;
            }
            ElapsedHours += seconds * NormalHoursPerSecond;
        }

        public WorldClock Clone() => (WorldClock)MemberwiseClone();

        private double YearFraction => Fraction(ElapsedHours / (HoursPerDay * DaysPerYear));
        private double MoonAge => Fraction(ElapsedHours / (HoursPerDay * LunarMonthDays));

        public double SolarDeclinationDegrees => AxialTiltDegrees * Math.Sin(2.0 * Math.PI * YearFraction);

        /// <summary>Unit vector toward the sun.</summary>
        public Vec3d SunDirection => Direction(SolarDeclinationDegrees, SubsolarLongitude());

        /// <summary>Unit vector toward the moon, which trails the sun by its age and stands
        /// opposite it at full moon.</summary>
        public Vec3d MoonDirection => Direction(SolarDeclinationDegrees * Math.Cos(2.0 * Math.PI * MoonAge),
            SubsolarLongitude() - 360.0 * MoonAge);

        /// <summary>Lit fraction of the moon disc, 0 at new and 1 at full moon.</summary>
        public double MoonPhase => 0.5 * (1.0 - Math.Cos(2.0 * Math.PI * MoonAge));

        /// <summary>Cosine of the sun's zenith angle at a position (-1..1).</summary>
        public double SunExposure(Vec3d position) => Vec3d.Dot(position.Normalized(), SunDirection);
        public double MoonExposure(Vec3d position) => Vec3d.Dot(position.Normalized(), MoonDirection);

        /// <summary>Season at a position; the southern hemisphere is half a year apart.</summary>
        public WorldSeason Season(Vec3d position)
        {
            int quarter = (int)(YearFraction * 4.0) % 4;
            return (WorldSeason)(position.Y < 0.0 ? (quarter + 2) % 4 : quarter);
        }

        public bool TryGetWeatherOverride(out WeatherKind kind)
        {
            kind = WeatherOverride ?? WeatherKind.Clear;
            return WeatherOverride.HasValue;
        }

        /// <summary>Latitude in degrees, positive toward +Y.</summary>
        public static double Latitude(Vec3d position)
        {
            double length = position.Length;
            return length > 0.0 ? Math.Asin(Math.Max(-1.0, Math.Min(1.0, position.Y / length))) * 180.0 / Math.PI : 0.0;
        }

        /// <summary>Longitude in degrees, 0 toward +Z and 90 toward +X.</summary>
        public static double Longitude(Vec3d position) => Math.Atan2(position.X, position.Z) * 180.0 / Math.PI;

        /// <summary>"Jahr 1, Tag 1" on the first day.</summary>
        public string DateText
        {
            get
            {
                long day = (long)Math.Floor(ElapsedHours / HoursPerDay);
                long year = (long)Math.Floor((double)day / DaysPerYear);
                return string.Format(CultureInfo.InvariantCulture, "Jahr {0}, Tag {1}", year + 1, day - year * DaysPerYear + 1);
            }
        }

        /// <summary>Local solar time "HH:mm" at a position.</summary>
        public string LocalTimeText(Vec3d position)
        {
            double hour = Fraction((ElapsedHours + Longitude(position) / 15.0) / HoursPerDay) * HoursPerDay;
            int minutes = Math.Min(24 * 60 - 1, (int)(hour * 60.0));
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", minutes / 60, minutes % 60);
        }

        public byte[] ToBytes()
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(FormatVersion); writer.Write(ElapsedHours); writer.Write(NormalHoursPerSecond);
                writer.Write(FastForwardHoursPerSecond); writer.Write(FastForwardRemainingHours);
                writer.Write(PlayerSpeedFactor); writer.Write(SimulationOffsetMs); writer.Write(AxialTiltDegrees);
                writer.Write(WeatherOverride.HasValue ? (byte)(WeatherOverride.Value + 1) : (byte)0);
            }
            return stream.ToArray();
        }

        /// <summary>Reads a payload written by <see cref="ToBytes"/>; a foreign version, a wrong
        /// length, a non-finite or negative rate and an unknown weather kind are refused.</summary>
        public static WorldClock FromBytes(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            var reader = new BinaryReader(new MemoryStream(data, false));
            try
            {
                if (reader.ReadByte() != FormatVersion) throw new InvalidDataException("unknown world clock version");
                var clock = new WorldClock
                {
                    ElapsedHours = reader.ReadDouble(), NormalHoursPerSecond = reader.ReadDouble(),
                    FastForwardHoursPerSecond = reader.ReadDouble(), FastForwardRemainingHours = reader.ReadDouble(),
                    PlayerSpeedFactor = reader.ReadDouble(), SimulationOffsetMs = reader.ReadInt64(),
                    AxialTiltDegrees = reader.ReadDouble()
                };
                byte weather = reader.ReadByte();
                if (weather > 0)
                {
                    if (!Enum.IsDefined(typeof(WeatherKind), weather - 1)) throw new InvalidDataException("unknown weather override");
                    clock.WeatherOverride = (WeatherKind)(weather - 1);
                }
                if (reader.BaseStream.Position != data.Length) throw new InvalidDataException("trailing world clock bytes");
                foreach (double value in new[] { clock.ElapsedHours, clock.NormalHoursPerSecond, clock.FastForwardHoursPerSecond,
                             clock.FastForwardRemainingHours, clock.PlayerSpeedFactor, clock.AxialTiltDegrees })
                    if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidDataException("non-finite world clock value");
                if (clock.NormalHoursPerSecond < 0.0 || clock.FastForwardHoursPerSecond < 0.0
                    || clock.FastForwardRemainingHours < 0.0 || clock.PlayerSpeedFactor < 0.0)
                    throw new InvalidDataException("negative world clock rate");
                return clock;
            }
            catch (EndOfStreamException e) { throw new InvalidDataException("truncated world clock", e); }
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "{0}, {1:F3} h, {2} h/s{3}{4}", DateText, ElapsedHours, EffectiveHoursPerSecond,
            IsFastForwarding ? ", fast-forward " + FastForwardRemainingHours.ToString("F2", CultureInfo.InvariantCulture) + " h" : "",
            WeatherOverride.HasValue ? ", weather " + WeatherModel.Name(WeatherOverride.Value) : "");

        private double SubsolarLongitude() => (12.0 - Fraction(ElapsedHours / HoursPerDay) * HoursPerDay) * 15.0;

        private static Vec3d Direction(double latitudeDegrees, double longitudeDegrees)
        {
            double lat = latitudeDegrees * Math.PI / 180.0, lon = longitudeDegrees * Math.PI / 180.0;
            return new Vec3d(Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat), Math.Cos(lat) * Math.Cos(lon));
        }

        private static double Fraction(double value) => value - Math.Floor(value);
    }
}
