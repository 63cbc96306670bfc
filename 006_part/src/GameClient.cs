/*
 * Static hub that lets UI code reach the connection, login flow, scene-state transitions and
 * server requests. Initialize wires scene-manager callbacks into a chain: pre-loading leads to the
 * login check, login leads to loading, and loading leads to the radial menu and Play. It also
 * forwards packet-handler events through this class's own events. Connect creates the
 * NetworkClient that every Request method sends through, so those methods need a successful
 * Connect first. Building actions go through BuildingRequestClient while building rights are
 * active; otherwise they fall back to legacy packets gated by PermitLegacyWrite. Logout is
 * two-phase: LeaveSession sends the request and arms a deadline, and UpdateSessionExit must be
 * polled until it finishes the exit.
 */
using forever.Networking.Types;
using System.Globalization;
using System.Linq;
using forever.Networking;
using forever.Networking.CrazyTypes;
using forever.Networking.NetworkPacket;
using forever.UnityLogger;
using UnityEngine;

/// <summary>
/// 
/// GameClient contains all references to scripts, so UI components are able to access all kind of logic.
///
/// </summary>
public static class GameClient
{
    /// <summary>
    /// LocalPlayer represents the local client player starting from spawning.
    /// </summary>
    public static PlayerStateData LocalPlayer;
    public static string LocalCharacterName = "";
    /// <summary>
    /// Replaced by every Connect call and handed to MapManager as the same instance; all send
    /// methods dereference it without a null test.
    /// </summary>
    public static NetworkClient NetworkClient;

    public delegate void OnSuccessfulConnect();

    /// <summary>
    /// Event to notify on successful connect.
    /// </summary>
    public static event OnSuccessfulConnect OnServerConnectionSuccessfulEstablished;

    /// <summary>
    /// Keeps the spawn_npc console command from being added again when Connect runs for a later
    /// session.
    /// </summary>
    private static bool consoleCommandsRegistered;
    /// <summary>Set by the graceful-logout path; only then is a closed socket an expected exit.</summary>
    private static volatile bool leavingSession;
    /// <summary>
    /// Absolute time on the realtimeSinceStartup clock after which UpdateSessionExit stops waiting
    /// for the server to close the socket.
    /// </summary>
    private static float leaveDeadline;
    /// <summary>
    /// Set by RequestQuit so the polled exit path ends the application once logout has finished.
    /// </summary>
    private static bool quitAfterLeave;
    /// <summary>
    /// Exit code for the deferred quit; it stays 0 unless RequestExit stored another value.
    /// </summary>
    private static int quitCode;
    /// <summary>
    /// Ensures the radial main ring is built once, even though the after-loading callback can fire
    /// again after a new login.
    /// </summary>
    private static bool mainRingCreated;

    /// <summary>
    /// Static, so it survives logout and re-login; Initialize uses it to skip re-registration.
    /// </summary>
    private static bool IsInitialized = false;
    /// <summary>
    /// Member will be true if the client is connected to the server.
    /// </summary>
    public static bool isConnected = false;
    /// <summary>
    /// Becomes true only after NetworkClient.Start succeeds in Connect, and false again on
    /// connection loss or Disconnect.
    /// </summary>
    public static bool IsConnected { get; private set; }
    /// <summary>
    /// This flag will indicate if the game client version is up to date regarding the servers version.
    /// </summary>
    public static bool isGameClientUpToDate = false;
    /// <summary>
    /// Cleared by ResetSession, so the next successful connect runs the version step again.
    /// </summary>
    public static bool IsGameClientUpToDate { get; private set; }
    ///<summary>
    /// Will represent the current user login state.
    /// </summary>
    public static bool isLoggedIn = false;
    /// <summary>
    /// Written by TryLoginMenu and cleared by ResetSession.
    /// </summary>
    public static bool IsLoggedIn { get; private set; }

    /// <summary>
    /// This component must be initialized from the StartUp.scene via the meta game component and the 
    /// Initialize() user interface event, because referenced components are not active on game client start.
    /// Can be called several times from UnitySceneManager if the user logout and login again.
    /// </summary>
    public static void Initialize()
    {
        // Without this guard, each repeated call would add another copy of every handler below,
        // and each event would run them several times.
        if (IsInitialized)      // Initialize only one time.
            return;

        // Each successful Connect raises this event, so the version check runs on every
        // connection, not only the first.
        OnServerConnectionSuccessfulEstablished += () => {
            CheckGameClientUpToDate();
        };

        // Register action and behaviours on the different unity scene state changes.
        UnityLogger.Verbose("[GameClient] Register Events");
        
        // Unity scene states - A created state can implement an action on pre loading,
        // before assets were released.
        UnitySceneManager.OnAfterPreLoading += () => {
            // TryLoadLoginCache currently yields false, so this always moves the scene manager to
            // the Login state.
            TryLoginMenu();
        };
        UnitySceneManager.OnAfterForeverLogin += () => {
            LoadGameWorld();
        };

        // After the terrain has generated, player added and world initial assets spawned.
        UnitySceneManager.OnAfterLoading += () => {
            UnityLogger.Verbose("[GameClient] UnitySceneManager.OnAfterLoading => UnitySceneManager.EnterState(State.Play)" );
            // The ring is built before entering Play so the menu exists when gameplay starts; the
            // mainRingCreated guard keeps it from being duplicated on a later load.
            CreateMainRing();
            UnitySceneManager.EnterState(ForeverGameState.Play);
        };

        // Initialize the different components.
        UnitySceneManager.Initialize();
        // The spawner is initialized before its OnAfterPlayerSpawned event is subscribed two lines
        // below.
        UnityQueuedObjectSpawner.Initialize();
        NetEntityUpdateHandler.Initialize();
        // Both event arguments are discarded; every player spawn only calls RequestIfNeeded.
        UnityQueuedObjectSpawner.OnAfterPlayerSpawned += (_, _) => ItemAssetMetadataClient.RequestIfNeeded();
        GoapClientView.Initialize();
        MapManager.Initialize();
        
        // We are listen for network messages after the network component was initialized.
        NetworkClientPacketHandler.OnSpawnObjectPositionReceived += NetworkClientPacketHandler_OnSpawnObjectPositionReceived;
        NetworkClientPacketHandler.OnDeSpawnObject += NetworkClientPacketHandler_OnDeSpawnObject;
        NetworkClientPacketHandler.OnNetEntitySpawn += NetworkClientPacketHandler_OnNetEntitySpawn;
        NetworkClientPacketHandler.OnNetEntityUpdate += NetworkClientPacketHandler_OnNetEntityUpdate;

        // Set only after all registrations, so an exception above would leave the flag false and
        // let a later call retry.
        IsInitialized = true;
    }

    /// <summary>
    /// Initial connection request to the given TCP server endpoint and UDP client port.
    /// </summary>
    public static bool Connect(System.Net.IPEndPoint tcpServerEndpoint, int udpClientPort, bool showServerSelectionOnFailure = true)
    {
        // An existing connection is reported as success without creating a new client, so callers
        // cannot tell a fresh connect from a repeated one.
        if (IsConnected)
        {
            Debug.LogWarning("Connect() called but we are already connected!");
            return true;
        }

        // The null-conditional call lets a null endpoint be logged as an empty string instead of
        // throwing here.
        UnityLogger.Verbose("Connect to: " + tcpServerEndpoint?.ToString() + "[TCP]: " + udpClientPort.ToString() + "[UDP]");

        ClientLogin.OnConnecting();
        
        // This overwrites any previous client reference; the old instance is not stopped by this
        // method.
        NetworkClient = new NetworkClient(tcpServerEndpoint, udpClientPort);
        MapManager.NetworkClient = NetworkClient;
        // On a failed start, nothing is subscribed and IsConnected stays false. The server-address
        // prompt appears only when the caller allows it.
        if (!NetworkClient.Start())
        {
            if (showServerSelectionOnFailure)
            {
                UnitySceneManager.EnterState(ForeverGameState.AskForServerIP);
            }
            return false;
        }
        // Packet and connection-loss handlers are attached to this specific client instance, so
        // each new client needs its own subscription.
        NetworkClient.NetworkPacketReceived += NetworkClientPacketHandler.HandleNetworkPacketReceived;
        NetworkClient.ConnectionLost += OnConnectionLost;
        // Removing before adding keeps exactly one SendChatBroadcast subscription on the static
        // chat event across any number of reconnects.
        SimpleChatHandler.OnBroadcastMessage -= SendChatBroadcast;
        SimpleChatHandler.OnBroadcastMessage += SendChatBroadcast;

        if (!consoleCommandsRegistered)
        {
            consoleCommandsRegistered = true;
            // The command handler only writes the formatted text to the Unity log and the console
            // log; it sends no packet.
            ConsoleController.AddCommand(
                new ConsoleCommand<int, int>(
                    "spawn_npc",
                    "Spawns <amount> NPCs of <type>.",
                    "spawn_npc <type, amount>",
                    (type, amount) =>
                    {
                        string message = "Spawn " + amount + " NPCs of type " + type;
                        Debug.Log(message);
                        ConsoleController.consoleLog.Add(message);
                    }));
        }

        // The flag is set before the event is raised, so connect handlers such as the version
        // check already see a connected client.
        IsConnected = true;
        OnServerConnectionSuccessfulEstablished?.Invoke();

        return true;
    }

    /// <summary>
    /// Raised by the client when the socket closes. During a graceful logout this is the expected
    /// confirmation, so it logs at Info level instead of Warn.
    /// </summary>
    private static void OnConnectionLost()
    {
        if (leavingSession)
        {
            UnityLogger.Info("[GameClient] Logout confirmed by server close.");
        }
        else
        {
            UnityLogger.Warn("[GameClient] Server connection lost; a new connection gets a new session.");
        }
        // leavingSession is not cleared here; UpdateSessionExit sees IsConnected false on its next
        // poll and completes the exit.
        IsConnected = false;
        ClientLogin.OnDisconnected();
    }

	/// <summary>
	/// Client disconnect request. Component stays Initialized.
	/// </summary>
	public static void Disconnect()
    {
        // Login state is reset even when no client was ever created.
        ClientLogin.OnDisconnected();
        if (NetworkClient == null)
        {
            return;
        }
        // Unsubscribing before Stop means a ConnectionLost raised while stopping does not reach
        // OnConnectionLost and repeat the ClientLogin call.
        NetworkClient.ConnectionLost -= OnConnectionLost;
        // The stopped client stays referenced; later sends rely on callers checking IsConnected.
        NetworkClient.Stop();
        IsConnected = false;
	}

    /// <summary>
    /// Clears per-session data in the building, item-metadata and asset-preview collaborators, plus
    /// the login and version flags. It does not touch the socket, so pair it with Disconnect when
    /// ending a session.
    /// </summary>
    public static void ResetSession()
    {
        BuildingAccessPanel.ResetSession();
        BuildingRequestClient.ResetSession();
        ItemAssetMetadataClient.ResetSession();
        NetworkClientPacketHandler.ResetBuildableAssets();
        AssetPreviewResolver.ResetSession();
        IsGameClientUpToDate = false;
        IsLoggedIn = false;
        ClientPermissions.Clear();
    }

    /// <summary>
    /// A bounded grace prevents the client from waiting
    /// indefinitely when the server or its clock is unavailable.
    /// </summary>
    public static void LeaveSession()
    {
        // A second call during a pending logout is ignored, so repeated menu clicks neither resend
        // the request nor push the deadline out.
        if (leavingSession)
        {
            return;
        }
        if (IsConnected && NetworkClient != null)
        {
            leavingSession = true;
            // Example: at realtimeSinceStartup 42.0 the deadline becomes 43.0, so the client waits
            // at most one second of real time for the server to close the connection.
            leaveDeadline = Time.realtimeSinceStartup + 1.0f;
            try
            {
                // The logout request carries an empty payload and is flagged reliable.
                NetworkClient.Send(new NetworkPacket
                {
                    PacketType = (int)PacketType.RequestLogout,
                    PacketData = System.Array.Empty<byte>(),
                    Flags = (int)PacketFlags.Reliable
                });
            }
            catch (System.Exception exception) when (
                exception is System.IO.IOException or System.Net.Sockets.SocketException
                or System.ObjectDisposedException or System.InvalidOperationException)
            {
                // The socket can close between the state test and send. The deadline still restores UI.
                UnityLogger.Warn("[GameClient] Logout send failed: " + exception.Message);
            }
            // The method returns while still connected; the actual disconnect and scene change
            // happen later in UpdateSessionExit.
            return;
        }

        // With no live connection there is nothing to confirm, so the client disconnects and shows
        // the server-address prompt at once.
        Disconnect();
        UnitySceneManager.EnterState(ForeverGameState.AskForServerIP);
    }

    /// <summary>
    /// Returns true if the main-menu quit may exit immediately.
    /// Otherwise a live session first completes its logout.
    /// </summary>
    public static bool RequestQuit()
    {
        // Quitting is immediate only when there is neither a connection nor a pending logout.
        if (!IsConnected && !leavingSession)
        {
            return true;
        }
        // The flag is set before LeaveSession, so even when a logout is already pending and
        // LeaveSession returns early, UpdateSessionExit still quits at the end.
        quitAfterLeave = true;
        LeaveSession();
        return false;
    }

    /// <summary>
    /// Quits the application with the supplied exit code.
    /// </summary>
    public static void RequestExit(int code)
    {
        // The code is stored as well, so a later deferred quit in UpdateSessionExit reuses it.
        quitCode = code;
        Application.Quit(code);
    }

    /// <summary>
    /// Must be polled repeatedly, for example once per frame; it does nothing unless a logout
    /// started by LeaveSession is pending.
    /// </summary>
    public static void UpdateSessionExit()
    {
        if (!leavingSession)
        {
            return;
        }
        // Keeps waiting only while both hold: still connected and before the deadline. A server
        // close (IsConnected false) or the elapsed deadline ends the wait.
        if (IsConnected && Time.realtimeSinceStartup < leaveDeadline)
        {
            return;
        }
        // Clearing first means any later connection loss is treated as unexpected again.
        leavingSession = false;
        Disconnect();
        // If the UI is already on the Login screen, it stays there instead of switching to the
        // server-address prompt.
        if (UnitySceneManager.GameState != ForeverGameState.Login)
        {
            UnitySceneManager.EnterState(ForeverGameState.AskForServerIP);
        }
        if (quitAfterLeave)
        {
            Application.Quit(quitCode);
        }
    }

    public static void SendChatBroadcast(string message)
    {
        // The message is passed through PrepareGive with the local player's name, or an empty name
        // when no player has spawned yet.
        message = forever.RuntimeSupport.ChatRequestIdentity.PrepareGive(message, LocalPlayer?.Name ?? "");
        NetworkPacket networkPacket = new NetworkPacket
        {
            PacketType = (int)PacketType.SendChatPublicServerBroadcast,
            PacketData = forever.Networking.Serializers.UnitySerializer.Serialize<string>(message),
        };
        NetworkClient.Send(networkPacket);
        return;
    }


    /// <summary>
    /// Access point for UnitySceneManager to force GameClient update on startup.
    /// </summary>
    public static bool CheckGameClientUpToDate()
    {
        // Returns false when an update step was needed. Because GameClientUpdate only sets the
        // flag, the first check after a reset returns false and the next one returns true.
        if (GameClientUpdateRequired())
        {
            UnitySceneManager.EnterState(ForeverGameState.PreLoading);  // Lock UI Components
            GameClientUpdate();
            return false;
        }

        return true;
    }

    private static bool GameClientUpdateRequired()
    {
        return !IsGameClientUpToDate;
    }

    private static void GameClientUpdate()
    {
        IsGameClientUpToDate = true;
        return;
    }

    /// <summary>
    /// Check if a login cache is available. Otherwise call for UnitySceneManager.EnterState(State.Login).
    /// </summary>
    private static bool TryLoginMenu()
    {
        // The result is stored in IsLoggedIn before branching, so a failed cache load also marks
        // the user as logged out.
        IsLoggedIn = TryLoadLoginCache();
        if (IsLoggedIn == false)
        {
            UnitySceneManager.EnterState(ForeverGameState.Login);
            return false;
        }
        return true;
    }

    private static bool TryLoadLoginCache()
    {
        return false;
    }

    /// <summary>
    /// Start the loading process.
    /// </summary>
    private static void LoadGameWorld()
    {
        UnitySceneManager.EnterState(ForeverGameState.Loading);
    }

    /// <summary>
    /// Authenticate the username via the Login UI.
    /// </summary>
    public static void Login(string username, string password, bool remember)
    {
        UnityLogger.Info("[CLIENT] Login " + username);
        // Permissions are cleared before the new attempt, so rights from a previous user do not
        // carry over while ClientLogin runs.
        ClientPermissions.Clear();
        ClientLogin.Begin(username, password, remember);
    }

    public static void RequestRandomPosition()
    {

        // This request and the two that follow carry no payload; the packet type alone identifies
        // them.
        NetworkPacket networkPacket = new NetworkPacket
        {
            PacketType = (int)PacketType.RandomPositionRequest,
            PacketData = null,
        };

        NetworkClient.Send(networkPacket);
    }

    public static void RequestRandomSpawnObjectPosition()
    {
        NetworkPacket networkPacket = new NetworkPacket
        {
            PacketType = (int)PacketType.RandomSpawnObjectPositionRequest,
            PacketData = null,
        };

        NetworkClient.Send(networkPacket);
    }

    public static void RequestSpawnPlayer()
    {
        NetworkPacket networkPacket = new NetworkPacket
        {
            PacketType = (int)PacketType.SpawnPlayer,
            PacketData = null,
        };

        NetworkClient.Send(networkPacket);
    }

    public static void RequestChunk(SVector3 position)
    {
        NetworkPacket networkPacket = new NetworkPacket
        {
            PacketType = (int)PacketType.RequestChunk,
            PacketData = forever.Networking.Serializers.UnitySerializer.Serialize<SVector3>(position),
        };
        NetworkClient.Send(networkPacket);
        return;
    }

    /// <summary>
    /// Raised both for spawn-position replies and for net-entity spawns converted in
    /// NetworkClientPacketHandler_OnNetEntitySpawn.
    /// </summary>
    public static event SpawnObject OnSpawnObject;
    public delegate void SpawnObject(SpawnObjectData spawnObjectData);

    public static void RequestSpawnObject(string assetName, SVector3 position, SQuaternion rotation, float scale = 1.0f, float placementHeight = 0.0f,
        bool storage = false, bool consumeItem = false)
    {
        // The position and rotation components are copied field by field into a NetEntityData of
        // type Object, which is then wrapped with the asset and placement options.
        NetEntityData netEntityData = new NetEntityData();
        netEntityData.Type = (int)NetEntityDataType.Object;
        netEntityData.positionX = position.X;
        netEntityData.positionY = position.Y;
        netEntityData.positionZ = position.Z;
        netEntityData.rotationX = rotation.X;
        netEntityData.rotationY = rotation.Y;
        netEntityData.rotationZ = rotation.Z;
        netEntityData.rotationW = rotation.W;

        SpawnObjectData spawnObjectData = new SpawnObjectData()
        {
            AssetName = assetName,
            NetEntityData = netEntityData,
            Scale = scale,
            PlacementHeight = placementHeight,
            IsStorage = storage,
            ConsumeItem = consumeItem
        };
        
        NetworkPacket networkPacket = new NetworkPacket
        {
            PacketType = (int)PacketType.RequestSpawnObject,
            PacketData = forever.Networking.Serializers.UnitySerializer.Serialize<SpawnObjectData>(spawnObjectData),
        };
        NetworkClient.Send(networkPacket);
    }

    public static event DeSpawnObject OnDeSpawnObject;
    public delegate void DeSpawnObject(System.Guid worldEntityId);

    //ClientMessages
    public static event EntityDataSet OnUpdateNetEntity;
    public delegate void EntityDataSet(NetEntityDataSet netObjectDataSet);

    /// <summary>
    /// Ids starting with "goap:" are building sites. With building rights active they become a
    /// DemolishSite request; otherwise they need legacy write permission. Any other id, including
    /// null, is sent directly. Returns true once the legacy packet is sent.
    /// </summary>
    public static bool RequestDestroyWorldEntity(string worldEntityId)
    {
        if (worldEntityId != null && worldEntityId.StartsWith("goap:", System.StringComparison.Ordinal))
        {
            if (GoapClientView.BuildingRightsActive)
            {
                // Example: "goap:" followed by a GUID parses the text after the five-character
                // prefix. A non-GUID suffix is rejected, and so is the all-zero GUID.
                if (!System.Guid.TryParse(worldEntityId["goap:".Length..], out System.Guid site)
                    || site == System.Guid.Empty)
                {
                    SimpleChatHandler.AddError(Localization.Ui("building_request_invalid"));
                    return false;
                }
                return BuildingRequestClient.Submit(new forever.RuntimeSupport.BuildingClientRequest
                {
                    Id = System.Guid.NewGuid(),
                    Action = forever.RuntimeSupport.BuildingClientAction.DemolishSite,
                    Site = site
                });
            }
            if (!BuildingRequestClient.PermitLegacyWrite())
            {
                return false;
            }
        }
        NetworkPacket networkPacket = new NetworkPacket
        {
            PacketType = (int)PacketType.DestroyWorldEntity,
            PacketData = forever.Networking.Serializers.UnitySerializer.Serialize<string>(worldEntityId),
        };
        NetworkClient.Send(networkPacket);
        return true;
    }

    public static void RequestNpcTalk(string npcId)
    {
        // Null or empty NPC ids are dropped without sending.
        if (string.IsNullOrEmpty(npcId))
        {
            return;
        }
        NetworkClient.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.NpcTalk,
            PacketData = forever.Networking.Serializers.UnitySerializer.Serialize<string>(npcId)
        });
    }

    public static void RequestPlaceBlueprint(string worksiteId, UnityEngine.Vector3 position, float yaw)
    {
        if (string.IsNullOrEmpty(worksiteId))
        {
            return;
        }
        // Retracted player blueprints stay read-only rather than becoming invalid writes.
        if (GoapClientView.BuildingRightsActive)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_request_choose_mode"));
            return;
        }
        if (!BuildingRequestClient.PermitLegacyWrite())
        {
            return;
        }
        // Example: worksite "hut", position (1.5, 2, -3) and yaw 90 give "hut\n1.5;2;-3;90". The
        // "R" format with invariant culture keeps '.' as the decimal separator and preserves full
        // float precision.
        string payload = worksiteId + "\n" + string.Join(";", new[] { position.x, position.y, position.z, yaw }
            .Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
        NetworkClient.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.PlaceBlueprint,
            PacketData = forever.Networking.Serializers.UnitySerializer.Serialize<string>(payload)
        });
    }

    /// <summary>
    /// Submits one owner request. Explicit extension requires a selected building, so choosing a new
    /// building can never silently join an earlier/nearby one. OwnerId is supplied by the server.
    /// </summary>
    public static bool RequestBuildingBlueprint(string worksiteId, forever.Terrain.Vec3d position, float yaw,
        bool extend, System.Guid building)
    {
        // Refused when rights are inactive, or when extending without a chosen building; the
        // building id is sent only for an extension.
        if (!GoapClientView.BuildingRightsActive || (extend && building == System.Guid.Empty))
        {
            SimpleChatHandler.AddWarning(Localization.Ui("building_request_choose_mode"));
            return false;
        }
        return BuildingRequestClient.Submit(new forever.RuntimeSupport.BuildingClientRequest
        {
            Id = System.Guid.NewGuid(),
            Action = extend
                ? forever.RuntimeSupport.BuildingClientAction.ExtendBlueprint
                : forever.RuntimeSupport.BuildingClientAction.PlaceBlueprint,
            Building = extend ? building : System.Guid.Empty,
            Worksite = worksiteId,
            X = position.X, Y = position.Y, Z = position.Z,
            Yaw = yaw
        });
    }

    public static bool RequestBuildingComponent(string worksiteId, forever.Terrain.Vec3d position,
        forever.RuntimeSupport.BuildingComponentDraft draft, System.Guid building, System.Guid host)
    {
        // A null draft is reported as an invalid request; otherwise the draft builds the request
        // itself under a fresh id.
        if (draft == null)
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_invalid"));
            return false;
        }
        return BuildingRequestClient.Submit(draft.Request(System.Guid.NewGuid(), worksiteId, building, host,
            position.X, position.Y, position.Z));
    }

    public static bool RequestBuildingAccessPage(forever.RuntimeSupport.BuildingAccessQuery query)
    {
        // Sends only with active rights, a current identity from BuildingRequestClient, and a
        // non-null query.
        if (!GoapClientView.BuildingRightsActive
            || !BuildingRequestClient.TryCurrentIdentity(out _, out _)
            || query == null)
        {
            return false;
        }
        try
        {
            NetworkClient.Send(new NetworkPacket
            {
                PacketType = (int)PacketType.RequestBuildingAccessPage,
                Flags = (int)PacketFlags.Reliable,
                PacketData = query.Encode()
            });
            return true;
        }
        catch (System.Exception exception) when (exception is System.IO.IOException
            or System.Net.Sockets.SocketException or System.ObjectDisposedException
            or System.InvalidOperationException)
        {
            UnityLogger.Warn("[GameClient] building access query interrupted: " + exception.GetType().Name);
            return false;
        }
    }

    public static bool RequestBuildingAccessChange(
        forever.RuntimeSupport.BuildingClientAction action,
        System.Guid building,
        System.Guid site,
        System.Guid principal,
        System.Guid expectedGrant = default)
    {
        // Only InviteBuilder, InviteOrganization, AcceptInvitation and RevokeOrganization pass the
        // check below. Invites must name a site and all other actions must leave it empty.
        // Organization actions must name an expected grant and the others must leave it empty.
        // Example: AcceptInvitation with a non-empty site is rejected.
        bool isInvite = action == forever.RuntimeSupport.BuildingClientAction.InviteBuilder
            || action == forever.RuntimeSupport.BuildingClientAction.InviteOrganization;
        bool isGroup = action == forever.RuntimeSupport.BuildingClientAction.InviteOrganization
            || action == forever.RuntimeSupport.BuildingClientAction.RevokeOrganization;
        if ((!isInvite && action != forever.RuntimeSupport.BuildingClientAction.AcceptInvitation
                && action != forever.RuntimeSupport.BuildingClientAction.RevokeOrganization)
            || building == System.Guid.Empty
            || principal == System.Guid.Empty
            || (isInvite ? site == System.Guid.Empty : site != System.Guid.Empty)
            || (isGroup ? expectedGrant == System.Guid.Empty : expectedGrant != System.Guid.Empty))
        {
            SimpleChatHandler.AddError(Localization.Ui("building_request_invalid"));
            return false;
        }
        return BuildingRequestClient.Submit(new forever.RuntimeSupport.BuildingClientRequest
        {
            Id = System.Guid.NewGuid(),
            Action = action,
            Building = building,
            Site = site,
            Principal = principal,
            ExpectedGrant = expectedGrant
        });
    }

    /// <summary>
    /// The caller supplies the request id; species and position are encoded unvalidated, and no
    /// reliable flag is set.
    /// </summary>
    public static void RequestPlantResource(string species, UnityEngine.Vector3 position,
        System.Guid requestId)
    {
        var request = new forever.RuntimeSupport.ResourcePlantRequest
        {
            Id = requestId,
            Species = species,
            X = position.x,
            Y = position.y,
            Z = position.z
        };
        NetworkClient.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.RequestResourcePlant,
            PacketData = request.Encode()
        });
    }

    public static bool RequestCancelSite(string siteId)
    {
        // Example: "cancel " plus the site id becomes a CancelSite request under building rights.
        // In legacy mode the whole prefixed string is sent as the DeliverToSite payload. An empty
        // id still passes the emptiness check here but then fails the GUID parse.
        return RequestDeliverToSite("cancel " + siteId);
    }

    public static bool RequestDeliverToSite(string siteId)
    {
        if (string.IsNullOrEmpty(siteId))
        {
            return false;
        }
        if (GoapClientView.BuildingRightsActive)
        {
            // The "cancel " prefix chooses between CancelSite and Deliver; the rest of the string
            // must parse as a non-empty GUID.
            bool cancel = siteId.StartsWith("cancel ", System.StringComparison.Ordinal);
            if (!System.Guid.TryParse(cancel ? siteId.Substring("cancel ".Length) : siteId, out System.Guid site)
                || site == System.Guid.Empty)
            {
                SimpleChatHandler.AddError(Localization.Ui("building_request_invalid"));
                return false;
            }
            return BuildingRequestClient.Submit(new forever.RuntimeSupport.BuildingClientRequest
            {
                Id = System.Guid.NewGuid(),
                Action = cancel
                    ? forever.RuntimeSupport.BuildingClientAction.CancelSite
                    : forever.RuntimeSupport.BuildingClientAction.Deliver,
                Site = site
            });
        }
        if (!BuildingRequestClient.PermitLegacyWrite())
        {
            return false;
        }
        NetworkClient.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.DeliverToSite,
            PacketData = forever.Networking.Serializers.UnitySerializer.Serialize<string>(siteId)
        });
        return true;
    }

    public static void RequestGmAddItemToInventoryMy(string containerId, string itemIdentifier, int quantity)
    {
        NetworkPacket networkPacket = new NetworkPacket
        {
            PacketType = (int)PacketType.GmAddItemToInventoryMy,
            PacketData = forever.Networking.Serializers.UnitySerializer.Serialize<StringStringInt>(new StringStringInt() { S1 = containerId, S2 = itemIdentifier, I2 = quantity }),
        };
        NetworkClient.Send(networkPacket);
        return;
    }

    private static void NetworkClientPacketHandler_OnSpawnObjectPositionReceived(SpawnObjectData spawnObjectData)
    {
        OnSpawnObject?.Invoke(spawnObjectData);
    }

    private static void NetworkClientPacketHandler_OnDeSpawnObject(System.Guid worldEntityId)
    {
        OnDeSpawnObject?.Invoke(worldEntityId);
    }

    private static void NetworkClientPacketHandler_OnNetEntitySpawn(NetEntityData data)
    {
        // Converts a raw entity spawn into the same SpawnObjectData shape used by spawn-position
        // replies. The entity type enum's name becomes WorldEntityType, and "friendly1" is used
        // when bodyAsset is null or empty.
        OnSpawnObject?.Invoke(new SpawnObjectData
        {
            WorldEntityId = data.worldEntityId,
            WorldEntityType = ((NetEntityDataType)data.Type).ToString(),
            // State snapshots can set body lifecycle before the spawn message is dispatched.
            AssetName = string.IsNullOrEmpty(data.bodyAsset) ? "friendly1" : data.bodyAsset,
            NetEntityData = data
        });
    }
    

    private static void NetworkClientPacketHandler_OnNetEntityUpdate(NetEntityDataSet dataSet)
    {
        OnUpdateNetEntity?.Invoke(dataSet);
    }
    
    private static void CreateMainRing()
    {
        if (mainRingCreated)
        {
            return;
        }
        mainRingCreated = true;

        // Ring 0: Settings, Build, Craft, Character, Storage, Toy Weapon, Chat, Leave.
        int mainMenu = RadialMenu.CreateRing(0, 100.0f);
        // Entries registered with a null callback have no action attached by this code.
        RadialMenu.AddMenuItem(mainMenu, "settings", OpenSettings);
        RadialMenu.AddMenuItem(mainMenu, "build", EnterBuildMode);
        RadialMenu.AddMenuItem(mainMenu, "craft", null);
        RadialMenu.AddMenuItem(mainMenu, "character", EquipmentPanel.OpenCharacter);
        RadialMenu.AddMenuItem(mainMenu, "open_storage", EquipmentPanel.OpenContextChest);
        RadialMenu.AddMenuItem(mainMenu, "paintball", null);
        RadialMenu.AddMenuItem(mainMenu, "chat", null);
        // Leaving from the menu closes it first, then starts the two-phase logout.
        RadialMenu.AddMenuItem(mainMenu, "leave_session", LeaveFromMenu);
    }

    private static void LeaveFromMenu()
    {
        RadialMenu.Close();
        LeaveSession();
    }

    /// <summary>Settings submenu: Graphics / Input / Audio.</summary>
    private static int settingsRing = -1;

    /// <summary>
    /// The settings ring is created on first use, then reused; settingsRing stays -1 until then.
    /// </summary>
    private static void CreateSettingsMenuRing()
    {
        // Ring 1
        if (settingsRing < 0)
        {
            settingsRing = RadialMenu.CreateRing(0, 60.0f);
            RadialMenu.AddMenuItem(settingsRing, "graphics", OpenGraphicsSettings);
            RadialMenu.AddMenuItem(settingsRing, "input", null);
            RadialMenu.AddMenuItem(settingsRing, "audio", null);
        }
        // Each call switches the radial menu to the settings ring, whether it was just created or
        // already existed.
        RadialMenu.SetActiveRing(settingsRing);
    }

    private static void OpenSettings()
    {
        UnityLogger.Verbose("[GameClient] Open settings menu");
        CreateSettingsMenuRing();
    }

    private static void OpenDeveloperOptions()
    {
    }

    private static void OpenGraphicsSettings()
    {
        RadialMenu.Close();
        // The radial menu is closed before opening the camera settings panel.
        CameraSettingsPanel.Open();
    }

    private static void OpenInputSettings()
    {
    }

    private static void OpenAudioSettings()
    {
    }

    private static void EnterBuildMode()
    {
        // Close menu if it's open
        RadialMenu.Close();
        // Closing the radial menu first keeps it from staying open over the build menu that the
        // toggle opens.
        ClickToBuild.ToggleBuildMenu();
    }
    
    private static void OpenCraftingMenu()
    {
    }

    private static void OpenCharacterMenu()
    {
    }
    
    private static void EnableLaserPointer()
    {
    }

    private static void EquipPaintballGun()
    {
    }

    private static void OpenChat()
    {
    }
}
