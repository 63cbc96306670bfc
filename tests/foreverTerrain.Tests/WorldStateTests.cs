/*
 * Checks the binary forms and the rules of world parameters and the world clock. Each type must
 * round-trip through ToBytes and FromBytes byte for byte. FromBytes must throw
 * InvalidDataException on truncated, padded, altered or out-of-range payloads. The clock tests
 * also trace local time, sun exposure, fast-forward and seasons against hand-worked hours.
 */
using System.IO;
using forever.Terrain;

public class WorldStateTests
{
    [Fact]
    public void WorldParametersRoundTripThroughTheirBytesAndRefuseBadPayloads()
    {
        WorldParameters parameters = Planet.Parameters(seed: -42);
        parameters.SeaLevel = 1.5; parameters.PlateCount = 9;
        byte[] bytes = parameters.ToBytes();
        WorldParameters back = WorldParameters.FromBytes(bytes);
        // Comparing the re-encoded bytes checks every field at once; the cache key and the text
        // form must match as well.
        Assert.Equal(bytes, back.ToBytes());
        Assert.Equal(HydrologyMap.CacheKey(parameters), HydrologyMap.CacheKey(back));
        Assert.Equal(parameters.ToString(), back.ToString());
        // A payload one byte short, one with a byte extra, and one whose first byte is changed to
        // 9 must all be refused.
        Assert.Throws<InvalidDataException>(() => WorldParameters.FromBytes(bytes[..^1]));
        Assert.Throws<InvalidDataException>(() => WorldParameters.FromBytes([.. bytes, 0]));
        Assert.Throws<InvalidDataException>(() => WorldParameters.FromBytes([9, .. bytes[1..]]));
        // A NaN radius is refused both when decoding and by the PlanetTerrain constructor.
        parameters.Radius = double.NaN;
        Assert.Throws<InvalidDataException>(() => WorldParameters.FromBytes(parameters.ToBytes()));
        Assert.ThrowsAny<ArgumentException>(() => new PlanetTerrain(parameters));
    }

    [Fact]
    public void WorldClockRoundTripsAndAdvanceMovesTheSun()
    {
        var clock = new WorldClock { ElapsedHours = 12, SimulationOffsetMs = -5000, PlayerSpeedFactor = 1.5, WeatherOverride = WeatherKind.Rain };
        WorldClock back = WorldClock.FromBytes(clock.ToBytes());
        Assert.Equal(clock.ToBytes(), back.ToBytes());
        Assert.True(back.TryGetWeatherOverride(out WeatherKind kind) && kind == WeatherKind.Rain);

        // Noon on longitude 0 (+Z); six hours later the sun sets there and stands over -X, where
        // it is noon, while it is midnight over +X.
        var meridian = new Vec3d(0, 0, 1000);
        Assert.Equal("12:00", clock.LocalTimeText(meridian));
        Assert.True(clock.SunExposure(meridian) > 0.99);
        // Advance takes seconds, so 6 / NormalHoursPerSecond seconds moves the clock exactly 6
        // hours, from 12 to 18.
        clock.Advance(6 / clock.NormalHoursPerSecond);
        Assert.Equal(18, clock.ElapsedHours, 9);
        Assert.Equal("18:00", clock.LocalTimeText(meridian));
        Assert.Equal(0, clock.SunExposure(meridian), 6);
        Assert.True(clock.SunExposure(new Vec3d(-1, 0, 0)) > 0.99);
        Assert.Equal("00:00", clock.LocalTimeText(new Vec3d(1, 0, 0)));
    }

    [Fact]
    public void ClockRulesFastForwardSeasonsAndRefusedPayloads()
    {
        var clock = new WorldClock { FastForwardRemainingHours = 3 };
        // While fast-forward hours remain, the fast rate is the effective one.
        Assert.Equal(clock.FastForwardHoursPerSecond, clock.EffectiveHoursPerSecond);
        clock.Advance(2);
        Assert.Equal((2.0, true), (clock.ElapsedHours, clock.IsFastForwarding));
        // From 2 h, one fast-forward hour remains. It is spent first, and the rest of the 121
        // seconds runs at the normal rate, bringing the clock to 4 h with fast-forward over.
        clock.Advance(1 + 120);
        Assert.Equal((4.0, false), (clock.ElapsedHours, clock.IsFastForwarding));
        Assert.Equal(clock.NormalHoursPerSecond, clock.EffectiveHoursPerSecond);

        // A quarter year in: northern summer, southern winter, the sun at the full tilt north.
        var summer = new WorldClock { ElapsedHours = WorldClock.DaysPerYear * 24 / 4.0 + 1 };
        Assert.Equal((WorldSeason.Summer, WorldSeason.Winter), (summer.Season(new Vec3d(0, 1, 1)), summer.Season(new Vec3d(0, -1, 1))));
        Assert.Equal(summer.AxialTiltDegrees, WorldClock.Latitude(summer.SunDirection), 1);
        Assert.Equal("Jahr 1, Tag 31", summer.DateText);

        byte[] bytes = new WorldClock().ToBytes();
        // Dropping two bytes, replacing the last byte with 200, and a negative normal rate must
        // each be refused.
        Assert.Throws<InvalidDataException>(() => WorldClock.FromBytes(bytes[..^2]));
        Assert.Throws<InvalidDataException>(() => WorldClock.FromBytes([.. bytes[..^1], 200]));
        Assert.Throws<InvalidDataException>(() => WorldClock.FromBytes(new WorldClock { NormalHoursPerSecond = -1 }.ToBytes()));
    }
}
