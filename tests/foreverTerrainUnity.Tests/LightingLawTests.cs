using forever.Terrain;
using forever.Terrain.Unity;

public class LightingLawTests
{
    [Fact]
    public void DaylightShadowsAndCloudsFollowTheSunAndTheSky()
    {
        // Band .1 and full .3: the sun on the horizon gives .25, smoothed to .15625.
        Assert.Equal(0.15625, EnvironmentalLighting.Daylight(0, .1, .3), 9);
        Assert.Equal(1, EnvironmentalLighting.Daylight(.6, .1, .3));
        Assert.Equal(0, EnvironmentalLighting.Daylight(-.5, .1, .3));
        Assert.Equal(.85, EnvironmentalLighting.SunShadowStrength(1), 9);
        Assert.Equal(0, EnvironmentalLighting.SunShadowStrength(-.2));
        Assert.Equal(.85, EnvironmentalLighting.CloudThreshold(0), 9);
        Assert.Equal(.20, EnvironmentalLighting.CloudThreshold(1.5), 9);
    }

    [Fact]
    public void FogThinsTheViewAndSandBlowsOnlyWhenWarmDryAndWindy()
    {
        var haze = new WeatherSample { Kind = WeatherKind.Fog, TemperatureC = 15 };
        var clear = new WeatherSample { Kind = WeatherKind.Clear, TemperatureC = 15 };
        // Humid fog reaches the .018 haze term; a clear sky has none, and rain adds its own.
        Assert.Equal(.018, EnvironmentVisibility.FogDensity(haze, .75), 9);
        Assert.Equal(0, EnvironmentVisibility.FogDensity(clear, .75));
        Assert.Equal(.004, EnvironmentVisibility.FogDensity(new WeatherSample { Kind = WeatherKind.Rain, Precipitation = 1 }, .2), 9);
        Assert.Equal(EnvironmentVisibility.MaxWeatherExtinction, EnvironmentVisibility.WeatherExtinction(.03, 1));
        // Weather shape (12, .1): 6 m count as 1.95, 12 m as 6.6, with no jump at the clear radius.
        Assert.Equal(1.95, EnvironmentVisibility.OpticalDistance(6, 12, .1), 9);
        Assert.Equal(6.6, EnvironmentVisibility.OpticalDistance(12, 12, .1), 9);
        Assert.True(EnvironmentVisibility.WeatherTransmission(100, .018) < EnvironmentVisibility.WeatherTransmission(100, 0));
        Assert.Equal(1, EnvironmentVisibility.WeatherTransmission(100, 0));

        var storm = new WeatherSample { Kind = WeatherKind.Clear, TemperatureC = 30, WindMetersPerSecond = 18 };
        Assert.Equal(1, EnvironmentVisibility.SandStrength(storm, .1, .8), 9);
        Assert.Equal(0, EnvironmentVisibility.SandStrength(new WeatherSample { Kind = WeatherKind.Snow, TemperatureC = 30, WindMetersPerSecond = 18 }, .1, .8));
        Assert.Equal(0, EnvironmentVisibility.SandStrength(new WeatherSample { TemperatureC = 4, WindMetersPerSecond = 18 }, .1, .8));
    }

    [Fact]
    public void ShoreFoamFadesWithDistanceDepthAndPixelSize()
    {
        // At the waterline foam is full, dimmed only when the 2.1 m band is narrower than a pixel.
        Assert.Equal(1, ShoreFoam.Edge(0, .5, .5, 1), 9);
        Assert.Equal(.525, ShoreFoam.Edge(0, .5, .5, 4), 9);
        // Past the band width (0.84 m to 2.1 m fade) or below the 1 m vertical limit there is none.
        Assert.Equal(0, ShoreFoam.Edge(.9, .3, .5, 1));
        Assert.Equal(0, ShoreFoam.Edge(1.2, 10, 1, 1));
        // A flat bed uses the .03 slope floor: 0.06 m deep is 2 m out.
        Assert.Equal(2, ShoreFoam.HorizontalDistance(.06, 0), 9);
    }
}
