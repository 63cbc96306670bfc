// Stand-in for the game server: the chat commands that the client's own panels and its robot send.
// /tp sets the player on the ground of 005's planet (geo: latitude and longitude in degrees, as
// GlobeView's right click sends them; city: a settlement's centre; npc: beside a resident) and
// tells its client with Teleport 23; a geo teleport is answered tp_committed, as the QA bots wait
// for. /movement sets the movement panel's values over the movement document (checked by 004's
// MovementSettingsCodec with RuntimeSupport's MotionTuning): a preview
// steps that player alone on the server until it is reset and reaches its client as the settings
// document movement.preview (002's SettingsAuthority.SendTransient); without "preview" the document
// is kept beside the server key and handed to every player from the next start. /perms answers
// 002's PermissionAuthority.Text. Refusals are 003's ServerReplyKeys; a command whose right is
// missing is answered as an unknown one, as PermissionAuthority answers its own commands.
using System.Globalization;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using forever.Movement;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using forever.Terrain;
using Newtonsoft.Json.Linq;

namespace forever.Stubs.GameServer;

public sealed partial class GameServer
{
    private const string TeleportUsage = "/tp geo <lat> <lon> | /tp city <name> | /tp npc <id>",
        MovementUsage = "/movement [preview] <speed> <jump> <sharpness> <baseHash> [name=value ...] | /movement reset";
    /// <summary>How far beside a resident a player lands, in metres.</summary>
    private const double BesideMeters = 2.0;

    /// <summary>The movement document a save keeps: beside the server key, in the working directory by default.</summary>
    private string SavedMovementPath => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(options.KeyPath))!, "PlayerSettings.json");

    private void StartCommands()
    {
        chatCommands["/tp"] = OnTeleport;
        chatCommands["/movement"] = OnMovement;
        chatCommands["/perms"] = (session, _) => Reply(session, permissions.Text(session.Account));
    }

    /// <summary>/tp geo LAT LON (cmd.tp.geo), /tp city NAME and /tp npc ID (cmd.tp).</summary>
    private void OnTeleport(Session session, string[] words)
    {
        string form = words.Length > 2 ? words[1].ToLowerInvariant() : "";
        string target = string.Join(' ', words.Skip(2));
        if (form is not ("geo" or "city" or "npc"))
        {
            Reply(session, ServerReplyKeys.Format(CommandUsage, ("usage", TeleportUsage)));
            return;
        }
        if (!permissions.Has(session.Account, form == "geo" ? ForeverPermissions.TeleportGeo : ForeverPermissions.Teleport))
        {
            Reply(session, form == "npc" ? ServerReplyKeys.Format(ServerReplyKeys.NpcTeleportFailed, ("npc", target)) : ServerReplyKeys.CommandUnknown);
            return;
        }
        Vec3d? direction = form switch
        {
            "geo" => words.Length == 4 && Degrees(words[2], 90) is { } lat && Degrees(words[3], 180) is { } lon
                ? new Vec3d(Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat), Math.Cos(lat) * Math.Cos(lon)) : null,
            "city" => host?.LatestView?.Settlements.FirstOrDefault(s => string.Equals(s.Name, target, StringComparison.OrdinalIgnoreCase)) is { } city
                ? new Vec3d(city.Center.X, city.Center.Y, city.Center.Z).Normalized() : null,
            _ => host?.LatestView?.Residents.FirstOrDefault(r => string.Equals(r.Id.ToString(), target, StringComparison.OrdinalIgnoreCase)) is { } resident
                ? Beside(new Vec3d(resident.Position.X, resident.Position.Y, resident.Position.Z).Normalized()) : null
        };
        if (direction is not { } to)
        {
            Reply(session, form switch
            {
                "geo" => ServerReplyKeys.Format(CommandUsage, ("usage", TeleportUsage)),
                "city" => "not_found",
                _ => ServerReplyKeys.Format(ServerReplyKeys.NpcNotFound, ("npc", target))
            });
            return;
        }
        var player = session.Player!;
        long tick = player.State.LastTick;
        player.State = MovementState.At(terrain.SurfacePoint(to) + to * 1.0);
        player.State.LastTick = tick;
        session.Send(PacketType.Teleport, StatePayload(player));
        SendLiveState(session, false);
        var at = player.State.Position;
        log($"[GameServer] session {session.Id}: {session.DisplayName} teleported ({form} {target}) to ({at.X:F1}, {at.Y:F1}, {at.Z:F1})");
        if (form == "npc") Reply(session, ServerReplyKeys.Format(ServerReplyKeys.NpcTeleported, ("npc", target)));
        else if (form == "geo") Reply(session, "tp_committed");
    }

    /// <summary>An angle in degrees within ±limit, in radians; null when it is none.</summary>
    private static double? Degrees(string text, double limit) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && Math.Abs(value) <= limit ? value * Math.PI / 180 : null;

    private Vec3d Beside(Vec3d up) => (up + MovementMath.AnyTangent(up) * (BesideMeters / terrain.Radius)).Normalized();

    /// <summary>
    /// /movement [preview] SPEED JUMP SHARPNESS BASEHASH [Name=value ...] and /movement reset
    /// (cmd.movement). The values apply to the document whose hash the panel read; another is refused.
    /// </summary>
    private void OnMovement(Session session, string[] words)
    {
        if (!permissions.Has(session.Account, ForeverPermissions.MovementTune))
        {
            Reply(session, ServerReplyKeys.CommandUnknown);
            return;
        }
        var player = session.Player!;
        if (words.Length == 2 && words[1].Equals("reset", StringComparison.OrdinalIgnoreCase))
        {
            player.Movement = null;
            SendMovementPreview(session, settingsJson, false);
            return;
        }
        bool preview = words.Length > 1 && words[1].Equals("preview", StringComparison.OrdinalIgnoreCase);
        string reason = Tune(words.Skip(preview ? 2 : 1).ToArray(), out string json);
        log($"[GameServer] session {session.Id}: movement {(preview ? "preview" : "save")} -> {reason}");
        if (reason != "ok") Reply(session, reason == "usage" ? ServerReplyKeys.Format(CommandUsage, ("usage", MovementUsage)) : reason);
        else if (!preview) File.WriteAllText(SavedMovementPath, json);
        else
        {
            player.Movement = new KinematicCharacterSolver(MovementSettingsCodec.Parse(json), movementWorld);
            SendMovementPreview(session, json, true);
        }
    }

    /// <summary>The movement document with the values set over it, and why it is refused ("ok" when it is not).</summary>
    private string Tune(string[] values, out string json)
    {
        json = "";
        float[] numbers = new float[3];
        if (values.Length < 4 || Enumerable.Range(0, 3).Any(i => !float.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])))
            return "usage";
        if (values[3] != SettingsSync.Hash(settingsJson, 16384)) return "source_revision_conflict";
        var document = JObject.Parse(settingsJson);
        var controller = (JObject)document["Controller"]!;
        (controller["MaxStableMoveSpeed"], controller["JumpUpSpeed"], controller["OrientationSharpness"]) = (numbers[0], numbers[1], numbers[2]);
        foreach (string[] pair in values.Skip(4).Select(value => value.Split('=')))
        {
            if (pair.Length != 2 || !MotionTuning.Fields.Any(f => f.Name == pair[0])
                || !float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return "usage";
            controller[pair[0]] = value;
        }
        json = document.ToString();
        try { MovementSettingsCodec.Parse(json); }
        catch (FormatException) { return "invalid_request"; }
        return "ok";
    }

    /// <summary>The movement.preview document for one player's client: the profile it moves with and whether it is a preview.</summary>
    private void SendMovementPreview(Session session, string json, bool active) =>
        SettingsAuthority.SendTransient(PeerOf(session), new SettingsDocumentData
        {
            Name = "movement.preview", Content = new JObject { ["movement"] = JObject.Parse(json), ["active"] = active }.ToString(Newtonsoft.Json.Formatting.None)
        });
}
