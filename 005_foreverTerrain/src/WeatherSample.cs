/*
 * Holds one WeatherModel.Sample result: kind, temperature, cloudiness, precipitation, wind and
 * season; KindText gives the kind's display name.
 */
namespace forever.Terrain
{
    public struct WeatherSample
    {
        public WeatherKind Kind;
        public double TemperatureC;
        public double Cloudiness;
        public double Precipitation;
        public Vec3d WindDirection;
        public double WindMetersPerSecond;
        public WorldSeason Season;

        public string KindText => WeatherModel.Name(Kind);
    }
}
