/*
 * Moves the client through its game states by loading and unloading additive scenes, one scene per
 * state. EnterState applies a state at once on the recorded main thread and puts requests from
 * other threads into pendingStates for ProcessPendingStates to apply later. SetState also ends or
 * starts the client world session, resets GameClient on return to server selection, and shows a
 * black backdrop camera and a free cursor in menu states. Initialize must run first on the main
 * thread, since it records that thread and creates the backdrop.
 */
using forever.UnityLogger;
using System;
using System.Threading;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class UnitySceneManager
{
    public delegate void OnPreLoadingComplete();
    public static event OnPreLoadingComplete OnAfterPreLoading;
    public delegate void OnForeverLoginComplete();
    public static event OnForeverLoginComplete OnAfterForeverLogin;
    public delegate void OnLoadingComplete();
    public static event OnLoadingComplete OnAfterLoading;
    private static readonly ConcurrentQueue<ForeverGameState> pendingStates = new();
    /// <summary>
    /// Stays 0 until Initialize runs, which EnterState uses to detect a missing Initialize call.
    /// </summary>
    private static int mainThreadId;
    private static Camera menuBackdrop;
    public static bool MenuBackdropVisible => menuBackdrop != null && menuBackdrop.enabled;

    public static void Initialize()
    {
        UnityLogger.Verbose("[UnitySceneManager] Register Events");
        mainThreadId = Thread.CurrentThread.ManagedThreadId;
        CreateMenuBackdrop();
        // These lambdas forward the loading-stage completion events to this class's own events.
        PreLoading.OnPreLoadingComplete += () => OnAfterPreLoading();
        ForeverLogin.OnForeverLoginComplete += () => OnAfterForeverLogin();
        Loading.OnLoadingCompleted += () => OnAfterLoading();
    }

    private static void CreateMenuBackdrop()
    {
        var cameraObject = new GameObject("Menu Backdrop");
        // Keeps the backdrop camera alive across scene loads and unloads.
        UnityEngine.Object.DontDestroyOnLoad(cameraObject);
        menuBackdrop = cameraObject.AddComponent<Camera>();
        // Depth 100 renders after cameras of lower depth, and a culling mask of 0 draws no
        // objects, so when enabled it covers the view with plain black.
        menuBackdrop.depth = 100;
        menuBackdrop.clearFlags = CameraClearFlags.SolidColor;
        menuBackdrop.backgroundColor = Color.black;
        menuBackdrop.cullingMask = 0;
        menuBackdrop.enabled = false;
    }

    private static bool IsMenu(ForeverGameState state)
        => state == ForeverGameState.None || state == ForeverGameState.AskForServerIP ||
             state == ForeverGameState.PreLoading || state == ForeverGameState.Login;

    private static void SetState(ForeverGameState newGameState)
    {
        if (IsMenu(newGameState) && ClientWorldSession.Active)
            ClientWorldSession.Teardown();
        // Back at the server picker the session is over: the next connect goes through PreLoading again.
        if (newGameState == ForeverGameState.None || newGameState == ForeverGameState.AskForServerIP)
            GameClient.ResetSession();
        // The world session begins before the Loading scene is requested.
        if (newGameState == ForeverGameState.Loading)
            ClientWorldSession.Begin();

        // The backdrop is shown exactly when the new state is a menu state.
        if (menuBackdrop != null)
            menuBackdrop.enabled = IsMenu(newGameState);

        switch (newGameState)
        {
            case ForeverGameState.AskForServerIP:
                UnloadScene("PreLoading");
                UnloadScene("Login");
                UnloadScene("Loading");
                UnloadScene("Play");
                UnloadScene("Pause");
                // Only this state checks for an existing instance; the other cases call LoadScene
                // additively without checking, so re-entering them loads another copy.
                if (!SceneManager.GetSceneByName("AskForServerIP").isLoaded)
                    SceneManager.LoadScene("AskForServerIP", LoadSceneMode.Additive);
                break;

            case ForeverGameState.PreLoading:
                UnloadScene("AskForServerIP");
                SceneManager.LoadScene("PreLoading", LoadSceneMode.Additive);
                break;

            case ForeverGameState.Login:
                UnloadScene("PreLoading");
                SceneManager.LoadScene("Login", LoadSceneMode.Additive);
                break;

            case ForeverGameState.Loading:
                UnloadScene("Login");
                SceneManager.LoadScene("Loading", LoadSceneMode.Additive);
                break;

            case ForeverGameState.Play:
                UnloadScene("Loading");
                UnloadScene("Pause");
                SceneManager.LoadScene("Play", LoadSceneMode.Additive);
                break;

            case ForeverGameState.Pause:
                // Pause loads on top of Play; entering Play again unloads it.
                SceneManager.LoadScene("Pause", LoadSceneMode.Additive);
                break;

            case ForeverGameState.None:
                break;

            default:
                // An unknown value throws after the session and backdrop steps have already run,
                // and GameState stays unchanged.
                throw new ArgumentOutOfRangeException(nameof(newGameState), newGameState, null);
        }

        GameState = newGameState;
        // The cursor is freed in menu states; other states leave it as it is.
        if (IsMenu(newGameState))
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    public static ForeverGameState GameState { get; private set; }

    private static void UnloadScene(string name)
    {
        // Scenes that are not loaded are skipped; the unload is async, so it finishes in a later
        // frame.
        if (SceneManager.GetSceneByName(name).isLoaded)
            SceneManager.UnloadSceneAsync(name);
    }

    public static void EnterState(ForeverGameState newGameState)
    {
        if (mainThreadId == 0)
            throw new InvalidOperationException("UnitySceneManager.Initialize must run before EnterState.");
        if (Thread.CurrentThread.ManagedThreadId != mainThreadId)
        {
            // Scene loading must stay on Unity's main thread.
            pendingStates.Enqueue(newGameState);
            return;
        }
        SetState(newGameState);
    }

    public static void ProcessPendingStates()
    {
        // Drains in FIFO order; SetState runs on the calling thread, so this has to be called from
        // the main thread.
        while (pendingStates.TryDequeue(out var state))
            SetState(state);
    }
}
