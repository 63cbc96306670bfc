using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Authority
{
    /// <summary>Well-known permission strings.</summary>
    public static class ForeverPermissions
    {
        // Information
        public const string WorldGeo = "world.geo";
        public const string WorldWaterInspect = "world.water.inspect";
        // Commands
        public const string Teleport = "cmd.tp";
        public const string TeleportGeo = "cmd.tp.geo";
        public const string Fly = "cmd.fly";
        public const string Vanish = "cmd.vanish";
        public const string Time = "cmd.time";
        public const string SimSpeed = "cmd.simspeed";
        public const string WeatherControl = "cmd.weather";
        public const string Fruit = "cmd.fruit";
        public const string GoapCommands = "cmd.goap";
        public const string GoapUi = "ui.goap";
        public const string ServerPerfUi = "ui.perf.server";
        public const string BuildingRemove = "world.building.remove";
        public const string Bots = "cmd.bots";
        public const string MovementTune = "cmd.movement";
        public const string WorldWipe = "world.wipe";
        public const string AdminGroups = "admin.groups";
        public const string ItemGrant = "cmd.grant";
        /// <summary>Enter character-free orbit design and region reorganisation modes.</summary>
        public const string WorldDesign = "world.design";
        /// <summary>
        /// ForAdmins and WithFullRights grant exactly this list, so a constant left out of it is
        /// never granted by them.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            WorldGeo, WorldWaterInspect, Teleport, TeleportGeo, Fly, Vanish, Time, SimSpeed, WeatherControl, Fruit,
            GoapCommands, GoapUi, ServerPerfUi, BuildingRemove, Bots, MovementTune,
            WorldWipe, AdminGroups, ItemGrant, WorldDesign
        };
    }

    /// <summary>Immutable server view of groups, grants and player assignments.</summary>
    public sealed class PermissionSnapshot
    {
        /// <summary>Synthetic group granting every permission (Rust's OXIDE).</summary>
        public const string OverrideGroup = "OVERRIDE";

        private readonly Dictionary<string, HashSet<string>> groupPermissions;
        private readonly Dictionary<string, string> playerGroups;
        private readonly HashSet<string> groups;
        private static readonly IReadOnlyCollection<string> None = Array.Empty<string>();

        public static PermissionSnapshot Empty { get; } = new PermissionSnapshot(
            Array.Empty<(string Group, string Permission)>(), Array.Empty<(string Player, string Group)>(), null);

        public PermissionSnapshot(
            IEnumerable<(string Group, string Permission)> grants,
            IEnumerable<(string Player, string Group)> assignments,
            string defaultGroup,
            IEnumerable<string> knownGroups = null)
        {
            // Group names, permission names and player names are all compared case-insensitively.
            groupPermissions = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach ((string group, string permission) in grants)
            {
                if (!groupPermissions.TryGetValue(group, out HashSet<string> set))
                    groupPermissions[group] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Duplicate grants collapse into one entry.
                set.Add(permission);
            }
            playerGroups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach ((string player, string group) in assignments)
                if (!string.IsNullOrWhiteSpace(player)) playerGroups[player.Trim()] = group;
            DefaultGroup = defaultGroup;
            // Known groups may have no grants and still be listed and findable.
            groups = new HashSet<string>(knownGroups ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            groups.UnionWith(groupPermissions.Keys);
            // Memberships may reference a group created automatically, without explicit grants.
            if (defaultGroup != null) groups.Add(defaultGroup);
            groups.UnionWith(playerGroups.Values.Where(g => g != null));
        }

        public IReadOnlyCollection<string> Groups => groups;

        public string FindGroup(string group)
        {
            // Returns the stored spelling of the matching group, or null when there is none.
            return group == null ? null : groups.FirstOrDefault(g => g.Equals(group.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>Operator floor: admins holding every known permission, so an accidental
        /// reset of permission data can never lock the server out of administration.</summary>
        public static PermissionSnapshot ForAdmins(IEnumerable<string> admins)
        {
            // The default group is null, so anyone not listed gets no permissions.
            return new PermissionSnapshot(
                ForeverPermissions.All.Select(p => ("ADMIN", p)), admins.Select(a => (a, "ADMIN")), null);
        }

        public string DefaultGroup { get; }

        /// <summary>Rust "Give All" semantics: an OVERRIDE group containing
        /// every permission, assigned to the given players plus anyone who already carried an
        /// override, leaving unrelated grants and assignments untouched.</summary>
        public PermissionSnapshot WithFullRights(IEnumerable<string> players)
        {
            // Existing grants are kept and the OVERRIDE grants are rebuilt from the full list.
            var newGrants = groupPermissions.SelectMany(
                g => g.Value.Select(p => (g.Key, p))).Concat(
                ForeverPermissions.All.Select(p => (OverrideGroup, p)));
            // The given players come after existing assignments, so the constructor lets OVERRIDE
            // replace their earlier group. Existing OVERRIDE holders keep it because their
            // assignments are copied.
            var assignments = playerGroups.Select(a => (a.Key, a.Value)).Concat(
                players.Select(n => (n, OverrideGroup)));
            return new PermissionSnapshot(newGrants, assignments, DefaultGroup,
                groups.Where(g => g != OverrideGroup));
        }

        /// <summary>Sets (or with null clears) one player's direct group, creating groups on
        /// demand. Unlike Rust, a direct membership REPLACES the default group rather than
        /// merely adding to it.</summary>
        public PermissionSnapshot WithAssignment(string player, string group)
        {
            // Drops the player's current assignment. With a null group the player falls back to
            // DefaultGroup.
            var assignments = playerGroups.Where(
                a => !a.Key.Equals(player, StringComparison.OrdinalIgnoreCase)).Select(a => (a.Key, a.Value));
            if (group != null) assignments = assignments.Concat(new[] { (player, group) });
            return new PermissionSnapshot(
                groupPermissions.SelectMany(g => g.Value.Select(p => (g.Key, p))), assignments, DefaultGroup, groups);
        }

        /// <summary>The player's direct group first, then the default fallback.</summary>
        public string GroupOf(string player)
        {
            // A player with no direct group gets DefaultGroup, which may be null.
            return player != null && playerGroups.TryGetValue(player.Trim(), out string group)
                ? group : DefaultGroup;
        }

        /// <summary>Grants of the player's effective group.</summary>
        public IReadOnlyCollection<string> PermissionsOf(string player)
        {
            string start = GroupOf(player);
            // A group without grants, such as a known-only or default group, yields an empty
            // collection.
            return start != null && groupPermissions.TryGetValue(start, out HashSet<string> permissions)
                ? permissions
                : (IReadOnlyCollection<string>)None;
        }
        /// <summary>
        /// Exact membership only: "cmd.tp" does not imply "cmd.tp.geo".
        /// </summary>
        public bool Has(string player, string permission) => PermissionsOf(player).Contains(permission);
    }
}
