/*
 * Keeps a fixed, ordinally keyed table of named vegetation collision profiles and maps imported
 * model keys to profile names. LegacyAssignment picks a name from an exact-key table first, then a
 * category rule, then an ordered prefix list. ApplyImported checks that the named profile allows
 * the model's category, then derives the species' collider radius and height from the model's
 * measured footprint and height. Validate later checks a species' stored profile name and
 * dimensions.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain
{
    /// <summary>
    /// Categories lists the imported model categories this profile may be applied to, compared
    /// ordinally. Radius is the fixed trunk radius used by TrunkCapsule profiles.
    /// </summary>
    public sealed class VegetationCollisionProfile
    {
        internal VegetationCollisionProfile(
            string name, VegetationCollisionKind kind, double radius,
            params string[] categories)
        {
            Name = name;
            Kind = kind;
            Radius = radius;
            Categories = categories;
        }

        public string Name { get; }
        public VegetationCollisionKind Kind { get; }
        public double Radius { get; }
        public IReadOnlyList<string> Categories { get; }
    }

    public static class VegetationCollisionProfiles
    {
        public const string Schema = "forever.vegetation-collision";
        public const int Version = 1;
        /// <summary>
        /// Footprint colliders are dropped for models whose top is at or below this height.
        /// </summary>
        public const double StepOverHeight = 0.5;
        public const string None = "none";
        public const string BuiltInSpeciesCapsule = "legacy-v1.species-capsule";
        public const string Palm = "tree.trunk.palm";
        public const string Broadleaf = "tree.trunk.broadleaf";
        public const string Conifer = "tree.trunk.conifer";
        public const string Slender = "tree.trunk.slender";
        public const string Sapling = "tree.trunk.sapling";
        public const string Dead = "tree.trunk.dead";
        public const string RockFootprint = "rock.inscribed_footprint";
        public const string OffsetPivotNonBlocking = "tree.nonblocking.offset_pivot";
        /// <summary>
        /// Shared by every trunk profile, so each of them accepts models in either category.
        /// </summary>
        static readonly string[] TreeCategories = { "tree", "palm" };
        /// <summary>
        /// None also covers small non-blocking plants. The built-in capsule profile lists no
        /// categories, so ApplyImported always rejects it at the category check.
        /// </summary>
        static readonly Dictionary<string, VegetationCollisionProfile> Profiles =
            new Dictionary<string, VegetationCollisionProfile>(StringComparer.Ordinal)
            {
                [None] = new VegetationCollisionProfile(None,
                    VegetationCollisionKind.None, 0,
                    "shrub", "grass", "flower", "mushroom", "deadwood"),
                [BuiltInSpeciesCapsule] = new VegetationCollisionProfile(
                    BuiltInSpeciesCapsule,
                    VegetationCollisionKind.SpeciesCapsule, 0),
                [Palm] = new VegetationCollisionProfile(Palm,
                    VegetationCollisionKind.TrunkCapsule, 0.25,
                    TreeCategories),
                [Broadleaf] = new VegetationCollisionProfile(Broadleaf,
                    VegetationCollisionKind.TrunkCapsule, 0.35,
                    TreeCategories),
                [Conifer] = new VegetationCollisionProfile(Conifer,
                    VegetationCollisionKind.TrunkCapsule, 0.30,
                    TreeCategories),
                [Slender] = new VegetationCollisionProfile(Slender,
                    VegetationCollisionKind.TrunkCapsule, 0.20,
                    TreeCategories),
                [Sapling] = new VegetationCollisionProfile(Sapling,
                    VegetationCollisionKind.TrunkCapsule, 0.12,
                    TreeCategories),
                [Dead] = new VegetationCollisionProfile(Dead,
                    VegetationCollisionKind.TrunkCapsule, 0.25,
                    TreeCategories),
                [OffsetPivotNonBlocking] = new VegetationCollisionProfile(
                    OffsetPivotNonBlocking,
                    VegetationCollisionKind.None, 0,
                    "tree"),
                [RockFootprint] = new VegetationCollisionProfile(RockFootprint,
                    VegetationCollisionKind.InscribedFootprint, 0,
                    "rock"),
            };
        /// <summary>
        /// Exact keys are checked before any prefix and override the family a key would otherwise
        /// match. For example, winter tree keys that the prefix list would make Conifer become
        /// Sapling instead.
        /// </summary>
        static readonly Dictionary<string, string> LegacyKeys =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["craftpix_winter_tree_tree_winter_009"] = Sapling,
                ["craftpix_winter_tree_tree_winter_010"] = Sapling,
                ["craftpix_winter_tree_tree_winter_019"] = Sapling,
                ["quaternius_nature_willow_dead_3"] = Sapling,
                ["quaternius_nature_willow_dead_snow_3"] = Sapling,
                ["brokenvector_tree_tree_type1_01"] = Slender,
                ["godgoldfear_dead_tree_deadtree1"] = OffsetPivotNonBlocking,
                ["godgoldfear_dead_tree_deadtree2"] = OffsetPivotNonBlocking,
                ["godgoldfear_dead_tree_deadtree3"] = OffsetPivotNonBlocking,
                ["godgoldfear_dead_tree_deadtree4"] = OffsetPivotNonBlocking,
            };
        /// <summary>
        /// Ordered, and the first matching prefix wins. The longer dead common-tree and dead willow
        /// prefixes are therefore listed ahead of the shorter common-tree and willow ones.
        /// </summary>
        static readonly KeyValuePair<string, string>[] LegacyFamilies =
        {
            new KeyValuePair<string, string>("craftpix_tropical_palm_tree_tree_tropic_", Palm),
            new KeyValuePair<string, string>("craftpix_winter_tree_tree_winter_", Conifer),
            new KeyValuePair<string, string>("craftpix_tree_tree_temp_climate_", Broadleaf),
            new KeyValuePair<string, string>("craftpix_stone_stone_", RockFootprint),
            new KeyValuePair<string, string>("craftpix_shrubs_flowers_and_mushrooms_stone", RockFootprint),
            new KeyValuePair<string, string>("quaternius_nature_palmtree", Palm),
            new KeyValuePair<string, string>("quaternius_nature_pinetree", Conifer),
            new KeyValuePair<string, string>("quaternius_nature_birchtree", Slender),
            new KeyValuePair<string, string>("quaternius_nature_commontree_dead", Slender),
            new KeyValuePair<string, string>("quaternius_nature_willow_dead", Slender),
            new KeyValuePair<string, string>("quaternius_nature_commontree", Broadleaf),
            new KeyValuePair<string, string>("quaternius_nature_willow", Broadleaf),
            new KeyValuePair<string, string>("quaternius_nature_rock", RockFootprint),
            new KeyValuePair<string, string>("brokenvector_tree_", Broadleaf),
            new KeyValuePair<string, string>("godgoldfear_dead_tree_", Dead),
            new KeyValuePair<string, string>("almighty_rock_", RockFootprint),
        };

        /// <summary>
        /// A null name returns false instead of reaching Dictionary.TryGetValue, which throws on a
        /// null key.
        /// </summary>
        public static bool TryGet(
            string name, out VegetationCollisionProfile profile)
        {
            profile = null!;
            return name != null && Profiles.TryGetValue(name, out profile!);
        }

        public static IEnumerable<string> Names => Profiles.Keys;

        /// <summary>
        /// Exact-key overrides apply for any category. A category other than tree, palm or rock
        /// gets None only if the None profile lists it, so "grass" gives "none" and an unlisted
        /// category gives null. Tree, palm and rock keys go through the prefix list and get null
        /// when nothing matches.
        /// </summary>
        public static string? LegacyAssignment(string? key, string category)
        {
            if (key == null)
            {
                return null;
            }
            if (LegacyKeys.TryGetValue(key, out string fixed_))
            {
                return fixed_;
            }
            if (category != "tree" && category != "palm" && category != "rock")
            {
                return TryGet(None, out var nonBlocking) &&
                    Contains(nonBlocking.Categories, category) ? None : null;
            }
            foreach (var family in LegacyFamilies)
            {
                if (key.StartsWith(family.Key, StringComparison.Ordinal))
                {
                    return family.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Throws ArgumentException for an unknown name, or for a category the profile does not
        /// allow, before touching species.
        /// </summary>
        public static void ApplyImported(
            VegetationSpecies species,
            VegetationCatalog.ImportedNatureDetail detail,
            string profileName)
        {
            if (species == null)
            {
                throw new ArgumentNullException(nameof(species));
            }
            if (detail == null)
            {
                throw new ArgumentNullException(nameof(detail));
            }
            if (!TryGet(profileName, out var profile))
            {
                throw new ArgumentException(
                    "Unknown or missing vegetation collision profile for " +
                    detail.Key + ": " + (profileName ?? "<none>"));
            }
            if (!Contains(profile.Categories, detail.Category))
            {
                throw new ArgumentException(
                    "Collision profile " + profileName +
                    " is not valid for category " + detail.Category +
                    ": " + detail.Key);
            }

            // sideX and sideZ are the distances from the pivot to the nearest footprint edge on
            // each axis, so the smaller one is the largest pivot-centered circle inside the
            // footprint. Example: SizeX 2 with CenterX 0.3 gives 0.7, and SizeZ 1.5 with CenterZ 0
            // gives 0.75, so the inscribed radius is 0.7.
            double sideX = detail.SizeX * 0.5d - Math.Abs(detail.CenterX);
            double sideZ = detail.SizeZ * 0.5d - Math.Abs(detail.CenterZ);
            double inscribedRadius = Math.Max(0d, Math.Min(sideX, sideZ));
            double topY = detail.GroundMinY + detail.SizeY;
            // Assigned before the kind-specific checks, so a throw below leaves the new name
            // already on species.
            species.CollisionProfile = profileName!;
            switch (profile.Kind)
            {
                case VegetationCollisionKind.None:
                    species.ColliderRadius = species.ColliderHeight = 0f;
                    break;
                case VegetationCollisionKind.TrunkCapsule:
                    {
                        // The fixed trunk radius must fit within half the smaller footprint size,
                        // and the pivot must lie strictly inside the footprint.
                        if (profile.Radius > Math.Min(
                                detail.SizeX, detail.SizeZ) * 0.5d)
                        {
                            throw new ArgumentException(
                                "Trunk profile " + profileName +
                                " is wider than the measured model: " +
                                detail.Key);
                        }
                        if (!(sideX > 0d) || !(sideZ > 0d))
                        {
                            throw new ArgumentException(
                                "Trunk profile " + profileName +
                                " needs the pivot inside the model footprint: " +
                                detail.Key);
                        }
                        species.ColliderRadius = (float)profile.Radius;
                        // Height is at least the diameter, the same floor
                        // VegetationColliderCapsule.TryDimensions applies. Example: radius 0.35
                        // and topY 0.5 give height 0.7.
                        species.ColliderHeight = (float)Math.Max(
                            topY, 2d * profile.Radius);
                        break;
                    }
                case VegetationCollisionKind.InscribedFootprint:
                    {
                        // No collider when the top is at or below StepOverHeight, or when the
                        // pivot is not inside the footprint; the !(x > y) forms also treat NaN as
                        // no collider. Example: topY 1.2 with inscribed radius 0.7 gives radius
                        // 0.7 and height 1.4, while topY 0.4 gives zero for both.
                        bool none = !(topY > StepOverHeight) ||
                            !(inscribedRadius > 0d);
                        species.ColliderRadius = none ? 0f : (float)inscribedRadius;
                        species.ColliderHeight = none ? 0f : (float)Math.Max(
                            topY, 2d * inscribedRadius);
                        break;
                    }
                // Any kind without its own case throws.
                default:
                    throw new ArgumentException(
                        "Profile " + profileName +
                        " is reserved for built-in species: " + detail.Key);
            }
        }

        /// <summary>
        /// Zero radius and height are accepted. Only NaN, infinite or negative values, and a
        /// None-kind profile with a collider, are rejected.
        /// </summary>
        public static void Validate(VegetationSpecies species)
        {
            if (species == null)
            {
                throw new ArgumentNullException(nameof(species));
            }
            if (!TryGet(species.CollisionProfile, out var profile))
            {
                throw new ArgumentException(
                    "Unknown or missing vegetation collision profile for species " +
                    species.Id);
            }
            if (profile.Kind == VegetationCollisionKind.None && species.HasCollider)
            {
                throw new ArgumentException(
                    "Non-blocking profile with a collider: " + species.Id);
            }
            if (float.IsNaN(species.ColliderRadius) ||
                float.IsInfinity(species.ColliderRadius) ||
                species.ColliderRadius < 0f ||
                float.IsNaN(species.ColliderHeight) ||
                float.IsInfinity(species.ColliderHeight) ||
                species.ColliderHeight < 0f)
            {
                throw new ArgumentException(
                    "Invalid collider dimensions: " + species.Id);
            }
        }

        /// <summary>
        /// Ordinal linear search over a profile's short category list.
        /// </summary>
        static bool Contains(IReadOnlyList<string> values, string value)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (string.Equals(values[i], value, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
