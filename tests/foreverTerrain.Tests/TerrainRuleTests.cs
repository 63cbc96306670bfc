/*
 * Checks rules of tectonic plate sampling and of vegetation species suitability on fixed inputs.
 * The plate test compares the Sample overload that fills a span against the plain one. It then
 * walks across a plate boundary to show that crust barely changes there. The species test builds
 * species by hand and checks their water depth and climate weights.
 */
using forever.Terrain;

public class TerrainRuleTests
{
    [Fact]
    public void PlateSamplesDoNotDependOnTheSpanAndCrustHasNoStepAtABoundary()
    {
        TectonicPlates plates = Planet.Terrain.Plates;
        // Holds at most four boundary edges on the stack; Sample reports how many it filled.
        Span<PlateEdge> edges = stackalloc PlateEdge[4];
        foreach (Vec3d d in Planet.Directions(300))
        {
            PlateSample full = plates.Sample(d, edges, out int count);
            Assert.Equal(plates.Sample(d), full);
            Assert.Equal(plates.PlateAt(d), full.Plate);
            for (int e = 0; e < count; e++)
            {
                Assert.Equal(full.Plate, edges[e].PlateA);
                // Each edge lies no nearer than the sample's boundary distance and within the
                // boundary width. Edges come sorted by falling weight, Envelope × (1 − Across /
                // BoundaryWidth).
                Assert.InRange(edges[e].Across, full.BoundaryDistance, plates.BoundaryWidth);
                if (e > 0) Assert.True(edges[e - 1].Envelope * (1 - edges[e - 1].Across / plates.BoundaryWidth)
                    >= edges[e].Envelope * (1 - edges[e].Across / plates.BoundaryWidth));
            }
            Assert.Equal(count > 0, full.BoundaryKind != PlateBoundaryKind.None);
        }
        // Walk until the plate changes: the two sides of the boundary carry nearly the same crust.
        Vec3d a = Planet.Directions(1).First(), b = a;
        // Steps of 2 units along heading 0.7 from the first direction. When the loop ends, a is
        // the last point on the starting plate and b the first point past it.
        for (int step = 1; plates.PlateAt(b) == plates.PlateAt(a); step++) { a = b; b = Planet.Toward(Planet.Directions(1).First(), 0.7, step * 2.0); }
        // Precision 1 compares the crust values rounded to one decimal.
        Assert.Equal(plates.Sample(a).Crust, plates.Sample(b).Crust, 1);
        Assert.True(plates.Sample(a).BoundaryDistance < 5 && plates.Sample(b).BoundaryDistance < 5);
    }

    [Fact]
    public void SpeciesGrowOnlyInTheirWaterDepthAndClimate()
    {
        var land = new VegetationSpecies { MinTemperature = 0, MaxTemperature = 20, Weight = 2, SnowAffinity = 4 };
        var weed = new VegetationSpecies { Aquatic = true };
        Assert.Equal((true, false), (land.SupportsWaterDepth(-0.5), land.SupportsWaterDepth(0.5)));
        Assert.Equal((false, true), (weed.SupportsWaterDepth(-0.5), weed.SupportsWaterDepth(0.5)));
        // A temperature of 25 lies outside 0..20, so the weight is 0. A temperature of 10 gives
        // the plain weight 2, and snow of 0.5 with SnowAffinity 4 raises it to 4.
        Assert.Equal(0, land.ClimateWeight(25, 0.5, 0f));
        Assert.Equal(2, land.ClimateWeight(10, 0.5, 0f));
        Assert.Equal(4, land.ClimateWeight(10, 0.5, 0.5f));
        land.Ecology = "arid";
        // With the arid ecology, the weight follows ClimateBiomes.Suitability: 0 at 4 degrees, and
        // twice the suitability at 15 degrees.
        Assert.Equal(0, land.ClimateWeight(4, 0.5, 0f));
        Assert.Equal(2 * ClimateBiomes.Suitability("arid", 15, 0.3), land.ClimateWeight(15, 0.3, 0f), 9);
    }
}
