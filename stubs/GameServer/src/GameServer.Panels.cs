// Stand-in for the game server: what the client's panels ask for. Settings (40-44) go to 002's
// SettingsAuthority over the Business Central settings store, feedback (47, 52) to the
// FeedbackAuthority, KPI reports (29) to the ClientKpiAuthority, globe requests (50) to the
// GlobeAuthority over 005's planet raster (TerrainMapColor). ServerPerf (28) carries this
// process's ProcessTelemetry; the explored cells are 005's ExplorationMap, revealed around each
// player; a player's jump is heard by the others (CharacterSound 56). The buildable assets (18,
// BuildableAssetsProtocol) and the item asset metadata (66/67, ItemAssetMetadataProtocol) list the
// designer models the asset gateway serves.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using forever.Goap.Authority;
using forever.Networking.Assets;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain;
using Newtonsoft.Json;

namespace forever.Stubs.GameServer;

public sealed partial class GameServer
{
    /// <summary>How far around a player the land counts as explored, in metres.</summary>
    private const double RevealMeters = 150.0;
    private const double PanelSeconds = 0.1, PerfSeconds = 2.0;
    private readonly ConditionalWeakTable<Session, Peer> peers = new();
    private SettingsAuthority settings = null!;
    private FeedbackAuthority feedback = null!;
    private ClientKpiAuthority kpis = null!;
    private GlobeAuthority globe = null!;
    private ProcessTelemetry telemetry = null!;
    private ExplorationMap explored = null!;
    private NetAssetDataSet buildables = null!, itemModels = null!;

    partial void StartPanels()
    {
        settings = new SettingsAuthority(businessCentral == null ? null : new BusinessCentralSettingsStore(businessCentral), permissions.Has,
            new[]
            {
                GameDocumentPolicy.Designer(),
                GameDocumentPolicy.EquipmentVisuals((item, slot) => EquipmentCatalog.TryGet(item, out var equippable) && equippable.Allows(slot)),
                GameDocumentPolicy.ItemVisuals(null)
            }, log, log);
        feedback = new FeedbackAuthority(log, log);
        kpis = new ClientKpiAuthority(log, log);
        if (businessCentral is { } bc)
        {
            PublishUserDefaults(bc);
            var run = RunLog();
            feedback.Start(() => new BusinessCentralFeedbackStore(bc), run.ServerRunId, run.SettingsVersion);
            kpis.Start(new BusinessCentralClientKpiStore(bc));
        }
        else
        {
            feedback.Start(null!, Guid.Empty, "");
            kpis.Start(null!);
        }
        globe = new GlobeAuthority(log, log);
        telemetry = new ProcessTelemetry();
        explored = ExplorationMap.For(parameters);
        buildables = Assets(DesignerModels(), true);
        itemModels = Assets(ItemAssetMetadataProtocol.ModelAssetNames, false);

        Route(PacketType.SettingsRequest, (session, packet) => settings.HandleRequest(PeerOf(session), packet.PacketData));
        Route(PacketType.SettingsUpload, (session, packet) => settings.HandleUpload(PeerOf(session), packet.PacketData));
        Route(PacketType.FeedbackSubmit, (session, packet) => feedback.Submit(PeerOf(session), packet.PacketData));
        Route(PacketType.FeedbackHistoryRequest, (session, packet) => feedback.History(PeerOf(session), packet.PacketData));
        Route(PacketType.GlobeRequest, (session, packet) => globe.Receive(PeerOf(session), permissions.Has(session.Account, ForeverPermissions.WorldGeo), packet.PacketData));
        Route(PacketType.ClientKpi, (session, packet) => kpis.Receive(session.Account, packet.PacketData));
        // A jump is an input that takes a grounded player off the ground: the others hear it there.
        var step = routes[PacketType.InputPayload];
        Route(PacketType.InputPayload, (session, packet) =>
        {
            bool grounded = session.Player?.State.Grounded == true;
            step(session, packet);
            if (grounded && session.Player is { State.Grounded: false } player && Proto.Deserialize<SInputPayload>(packet.PacketData).jumpDown)
                Broadcast(PacketType.CharacterSound, new CharacterSound
                {
                    CharacterId = session.Character, Sequence = PeerOf(session).Sounds++,
                    X = (float)player.State.Position.X, Y = (float)player.State.Position.Y, Z = (float)player.State.Position.Z
                }.Encode(), session);
        });
        Route(PacketType.BuildableAssets, OnBuildableAssets);
        Route(PacketType.ItemAssetMetadataRequest, OnItemAssetMetadata);
        new Thread(PanelLoop) { IsBackground = true, Name = "GameServer panels" }.Start();
    }

    /// <summary>
    /// The user defaults that ship with the server (002's data/user_defaults.json), published in a
    /// settings store that has none yet: SettingsAuthority builds every manifest on them. A
    /// published document stays as it is.
    /// </summary>
    private void PublishUserDefaults(BusinessCentralOptions bc)
    {
        using var store = new BusinessCentralSettingsStore(bc);
        var published = Wait(store.ListAsync("GAME", "", stopping.Token)).FirstOrDefault(r => r.Name == "user_defaults");
        if (published is { Revision: > 0 }) return;
        string json = SettingsSync.Canonicalize(UserDefaults.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "user_defaults.json"))).ToString());
        Wait(store.SaveExactAsync(published, "GAME", "", "user_defaults", json, SettingsSync.Hash(json), "server-initial-defaults", stopping.Token));
        log("[GameServer] user defaults published");
    }

    /// <summary>This run's row in the Business Central run log, which feedback reports name.</summary>
    private AuthorityRunLogReceipt RunLog()
    {
        using var store = new BusinessCentralRunLogStore(businessCentral!);
        return store.CreateAsync(new AuthorityRunLogSnapshot
        {
            RunId = Guid.NewGuid(), StartedAtUtc = DateTime.UtcNow, WorldSeed = parameters.Seed,
            WorldSchemaId = nameof(WorldParameters), WorldSchemaVersion = "1",
            WorldConfigurationJson = JsonConvert.SerializeObject(new { seed = parameters.Seed, radius = parameters.Radius }),
            GenerationSchemaId = TerrainDetailsDocument.Schema, GenerationSchemaVersion = TerrainDetailsDocument.Version.ToString(),
            GenerationConfigurationJson = details.Json,
            SimulationSchemaId = "PlayerSettings", SimulationSchemaVersion = "1", SimulationConfigurationJson = settingsJson,
            WorldClockCheckpoint = Convert.ToBase64String(clock.ToBytes())
        }, stopping.Token).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The asset list of models the gateway serves, each with an id drawn from its path. Their
    /// provenance names the asset and no sources: no licence evidence for the art is in the tree.
    /// </summary>
    private static NetAssetDataSet Assets(IEnumerable<string> paths, bool buildable)
    {
        var set = new NetAssetDataSet();
        foreach (string path in paths)
        {
            var id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant())).AsSpan(0, 16));
            set.Assets.Add(new NetAssetData
            {
                Id = id.ToString("D"), Name = path, assetBundleName = "designer", isBuildable = buildable,
                provenanceJson = JsonConvert.SerializeObject(new AssetProvenanceDocument { AssetId = id })
            });
        }
        return set;
    }

    /// <summary>BuildableAssets 18: the buildable models in chunks, or the error for a request of another version.</summary>
    private void OnBuildableAssets(Session session, NetworkPacket packet)
    {
        var transfer = Guid.NewGuid();
        if (!BuildableAssetsProtocol.ValidRequest(packet.PacketData))
        {
            session.Send(PacketType.BuildableAssets, BuildableAssetsProtocol.EncodeError(transfer, "unsupported_version"));
            return;
        }
        foreach (byte[] chunk in BuildableAssetsProtocol.EncodeAssets(transfer, buildables)) session.Send(PacketType.BuildableAssets, chunk);
        log($"[GameServer] session {session.Id}: {buildables.Assets.Count} buildable assets");
    }

    /// <summary>ItemAssetMetadataRequest 66: the item models in chunks (ItemAssetMetadata 67), or the error for a bad request.</summary>
    private void OnItemAssetMetadata(Session session, NetworkPacket packet)
    {
        var transfer = Guid.NewGuid();
        try { ItemAssetMetadataProtocol.DecodeRequest(packet.PacketData); }
        catch (FormatException)
        {
            session.Send(PacketType.ItemAssetMetadata, ItemAssetMetadataProtocol.EncodeError(transfer, "invalid_request"));
            return;
        }
        foreach (byte[] chunk in ItemAssetMetadataProtocol.EncodeAssets(transfer, itemModels)) session.Send(PacketType.ItemAssetMetadata, chunk);
        log($"[GameServer] session {session.Id}: {itemModels.Assets.Count} item asset metadata");
    }

    private Peer PeerOf(Session session) => peers.GetValue(session, s => new Peer(s));

    /// <summary>
    /// Ten times a second under the world lock: a player new in the world gets its settings
    /// manifest and the explored cells; each player's surroundings are revealed to all; the
    /// authorities send their queued replies; every PerfSeconds the server's figures go out. Ends
    /// with the server, and the authorities with it.
    /// </summary>
    private void PanelLoop()
    {
        double sincePerf = PerfSeconds;
        var added = new List<int>();
        while (!stopping.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(PanelSeconds)))
            lock (world)
            {
                var present = sessions.Values.Where(s => s.InWorld && s.Player != null).ToArray();
                foreach (var session in present)
                {
                    var peer = PeerOf(session);
                    if (!peer.Entered)
                    {
                        peer.Entered = true;
                        settings.SendManifest(peer);
                        session.Send(PacketType.ExplorationState, Encoding.UTF8.GetBytes(explored.ToJson()));
                    }
                    explored.RevealAround(session.Player!.State.Position, RevealMeters, parameters.Radius, added);
                }
                if (added.Count > 0)
                {
                    byte[] cells = added.SelectMany(BitConverter.GetBytes).ToArray();
                    foreach (var session in present) session.Send(PacketType.ExplorationReveal, cells);
                    added.Clear();
                }
                feedback.Pump();
                globe.Pump(peer => permissions.Has(peer.Account, ForeverPermissions.WorldGeo),
                    () => new GlobeTerrainSource(terrain, terrain.Hydrology != null, () => TerrainMapColor.Raster(terrain, 512, 256)),
                    markers => markers.AddRange(present.Select(s => new GlobeMarker
                    {
                        X = s.Player!.State.Position.X, Y = s.Player.State.Position.Y, Z = s.Player.State.Position.Z, Name = s.DisplayName
                    })));
                if ((sincePerf += PanelSeconds) >= PerfSeconds)
                {
                    sincePerf = 0;
                    SendServerPerf(present);
                }
            }
        settings.Dispose();
        feedback.Stop();
        kpis.Stop();
        telemetry.Dispose();
    }

    /// <summary>ServerPerf 28: the players online for everyone, the process metrics only for those allowed to see them.</summary>
    private void SendServerPerf(Session[] present)
    {
        telemetry.Sample();
        var metrics = telemetry.Metrics().ToDictionary(pair => pair.Key, pair => pair.Value);
        foreach (var session in present)
            session.Send(PacketType.ServerPerf, new ServerPerfSample
            {
                Status = { ["players"] = present.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                Processes = permissions.Has(session.Account, ForeverPermissions.ServerPerfUi) ? metrics : null
            }.Encode());
    }

    /// <summary>A session as the settings and service authorities answer it, and what the panel loop remembers of it.</summary>
    private sealed class Peer : IServicePeer, ISettingsPeer
    {
        private readonly Session session;
        public bool Entered;
        public int Sounds;

        public Peer(Session session) => this.session = session;

        public string Account => session.Account;
        public int SessionId => session.Id;
        public bool Authenticated => session.InWorld;

        public void Send(ServiceReply kind, byte[] payload) => session.Send(kind switch
        {
            ServiceReply.FeedbackResult => PacketType.FeedbackResult,
            ServiceReply.FeedbackHistory => PacketType.FeedbackHistoryResponse,
            _ => PacketType.GlobeSnapshot
        }, payload);

        /// <summary>Game documents and their errors travel as documents, to the panel that asked.</summary>
        public void Send(SettingsReply kind, byte[] payload) => session.Send(kind switch
        {
            SettingsReply.Manifest => PacketType.SettingsManifest,
            SettingsReply.Ack => PacketType.SettingsAck,
            _ => PacketType.SettingsDocuments
        }, payload);
    }
}
