/// <summary>
/// The client's game states; UnitySceneManager loads the scenes of each (AskForServerIP, PreLoading,
/// Login, Loading, Play, Pause on top of Play). None is the state before the first scene and after a reset.
/// </summary>
public enum ForeverGameState
{
    None,
    AskForServerIP,
    PreLoading,
    Login,
    Loading,
    Play,
    Pause
}
