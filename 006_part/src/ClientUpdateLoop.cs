/*
 * Starts the client and drives its per-frame work. Awake turns on verbose logging, initializes
 * GameClient, passes it the LocalPlayer set in the inspector, hooks the quit request and records
 * the screen size. Start switches off the kinematic character system's own stepping and
 * interpolation. It then tries the active server profile, then the automatic fallback without
 * saving it, and otherwise enters the server-selection state. Each frame, Update first applies
 * pending states, session exit and world session updates. In Play it then drains the network, GOAP
 * and spawner queues and updates the UI in a fixed order, timing each phase.
 */
using System;
using forever.UnityLogger;
using KinematicCharacterController;
using UnityEngine;

public class ClientUpdateLoop : MonoBehaviour
{
    public PlayerStateData LocalPlayer;
    /// <summary>
    /// The last recorded screen size, compared every frame to detect a resize.
    /// </summary>
    Vector2 _screenResolution;

    private void Awake()
    {
        UnityLogger.LogVerbose = true;
        GameClient.Initialize();
        GameClient.LocalPlayer = LocalPlayer;
        // Unity calls this handler when a quit is requested and cancels the quit if it returns
        // false. It is unhooked in OnApplicationQuit.
        Application.wantsToQuit += GameClient.RequestQuit;
        _screenResolution = new Vector2(Screen.width, Screen.height);
    }

    private void Start()
    {
        KinematicCharacterSystem.EnsureCreation();
        // With auto-simulation off, the character system does not step itself; stepping must be
        // driven explicitly.
        KinematicCharacterSystem.Settings.AutoSimulation = false;
        KinematicCharacterSystem.Settings.Interpolate = false;
        
        // A stale start-up window from a previous scene load must not mask a
        // dead server on the next TryConnect.
        ServerProfiles.ClearAttempts();
        // Connect to the active profile; fall back to the other one automatically in
        // automatic mode (a game client must be able to help itself).
        if (!ServerProfiles.TryConnect(ServerProfiles.Active))
        {
            // A null fallback means no second try; connected stays false and the selection screen
            // opens.
            ServerProfile fallback = ServerProfiles.AutomaticFallback;
            bool connected = false;
            if (fallback != null)
            {
                UnityLogger.Warn(
                    $"[SERVER] {ServerProfiles.Active} not reachable; trying {fallback}.");
                // persist: false keeps the saved choice unchanged when the fallback is only used
                // for this session.
                ServerProfiles.Select(fallback, persist: false);
                connected = ServerProfiles.TryConnect(fallback);
            }
            if (!connected)
            {
                UnitySceneManager.EnterState(ForeverGameState.AskForServerIP);
            }
        }
    }

    void Update()
    {
        // Pending state changes are applied first, so the switch below sees the current state.
        UnitySceneManager.ProcessPendingStates();
        GameClient.UpdateSessionExit();
        ClientWorldSession.Update();
        // The flag is computed before the switch and the stored size is updated only afterwards,
        // so UnityUI.Update sees a resize exactly once.
        var refreshScreen = _screenResolution.x != Screen.width
                            || _screenResolution.y != Screen.height;
        switch (UnitySceneManager.GameState)
        {
            case ForeverGameState.AskForServerIP:
                break;
            case ForeverGameState.PreLoading:
                break;
            case ForeverGameState.Login:
                break;
            case ForeverGameState.Loading:
                break;
            case ForeverGameState.Play:
                // Each phase is bracketed by Begin and End, and the timestamp is reused for the
                // next phase.
                long _frameTraceStart = FrameTrace.Begin();
                NetEntityUpdateHandler.ProcessQueues();
                FrameTrace.End(FrameTrace.Phase.PacketQueues, _frameTraceStart);
                _frameTraceStart = FrameTrace.Begin();
                GoapClientView.ProcessQueues();
                FrameTrace.End(FrameTrace.Phase.GoapProcess, _frameTraceStart);
                _frameTraceStart = FrameTrace.Begin();
                UnityQueuedObjectSpawner.ProcessQueues();
                FrameTrace.End(FrameTrace.Phase.SpawnerFilesystem, _frameTraceStart);
                _frameTraceStart = FrameTrace.Begin();
                UnityUI.Update(refreshScreen);
                FrameTrace.End(FrameTrace.Phase.RadarUi, _frameTraceStart);                
                break;
            case ForeverGameState.Pause:
                break;
            default:
                // A state missing from this switch throws on every frame it is active.
                throw new InvalidOperationException($"Unhandled game state {UnitySceneManager.GameState}.");
        }

        if (refreshScreen)
        {
            _screenResolution = new Vector2(Screen.width, Screen.height);
        }
    }

    void OnApplicationQuit()
    {
        Application.wantsToQuit -= GameClient.RequestQuit;
        GameClient.Disconnect();
    }
}
