using System.Collections.Generic;

namespace forever.Goap.Population
{
    /// <summary>
    /// One kind of inhabitant: which runtime entity type it spawns as, which body prefab and
    /// name format it uses, whether it roams or stays, and how its goal source is selected.
    /// </summary>
    public sealed class NpcKind
    {
        public string Id = "";
        public string EntityType = "";
        public string BodyAsset = "";
        public string Brain = "bt";
        public string NameFormat = "{name}";
        public float Scale = 1f;
        public float SpeedFactor = 1f;
        public double Weight;
        public string Movement = "walk";     // walk | fly
        public string Habitat = "land";
        public string SpawnHabitat = "land";
        // Water depth band (an infinite maximum means open ended) and the surface offset a swimmer rests on.
        public double MinWaterDepth = 0.5;
        public double MaxWaterDepth = double.PositiveInfinity;
        public double WaterSurfaceOffset = -0.3;
        public double ShoreClearance = 0.5;
        public double LandClearance = 0.2;
        public double AgentRadius = 0.5;
        public float FlightAltitude = 60f;
        public string Roam = "local";          // local | world
        public float WanderDistance;
        public bool Visible = true;
        public float TriggerRadius = 20f;
        public float TriggerCooldownSeconds = 300f;
        public List<string> TriggerMessages = new List<string>();

        /// <summary>
        /// This is an exact, case-sensitive comparison, so "Fly" does not count as flying.
        /// </summary>
        public bool Flies => Movement == "fly";
        /// <summary>
        /// This is exact and case-sensitive, like Flies. Any value other than "world" counts as
        /// local roaming.
        /// </summary>
        public bool RoamsWorld => Roam == "world";

        /// <summary>
        /// A null person name becomes "". A format without {name} is returned unchanged.
        /// </summary>
        public string FormatName(string personName) => NameFormat.Replace("{name}", personName ?? "");
    }
}
