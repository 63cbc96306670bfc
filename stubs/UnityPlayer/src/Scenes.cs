// Stands in for the Unity player's scenes: the scene assets of the client are editor data that is
// not in the tree, so each scene is described here by the objects the client's scripts look up or
// bind, with their serialized fields set as the editor would have set them.
using forever.KinematicCharacterController.Planet;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

internal static class Scenes
{
    public static void Register()
    {
        Scene("StartUp", () =>
        {
            var loop = new GameObject("GameClient").AddComponent<ClientUpdateLoop>();
            loop.LocalPlayer = ScriptableObject.CreateInstance<PlayerStateData>();
            // The teleporter cubes between the planet and the playground: MapManager finds them by
            // name when the Loading scene builds the world, so they live in the scene that stays loaded.
            new GameObject("CubeTPSphereToFloor").AddComponent<Teleporter>();
            new GameObject("CubeTPFloorToSphere").AddComponent<Teleporter>();
        });
        Scene("AskForServerIP", () =>
        {
            var canvas = Canvas("ServerSelectionCanvas");
            var screen = new GameObject("AskForServerIP").AddComponent<AskForServerIP>();
            screen.serverIPInput = Field(canvas, "InputServerIP", new Vector2(0f, 90f));
            screen.serverPortInput = Field(canvas, "InputServerPort", new Vector2(0f, 50f));
            screen.buttonConnect = ButtonOn(canvas, "btnConnect", "Verbinden", new Vector2(0f, 0f));
            screen.eventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
        });
        Scene("PreLoading", () => new GameObject("PreLoading").AddComponent<PreLoading>());
        Scene("Login", () =>
        {
            var canvas = Canvas("LoginCanvas");
            var login = new GameObject("ForeverLogin").AddComponent<ForeverLogin>();
            Set(login, "usernameInput", Field(canvas, "UsernameInput", new Vector2(0f, 60f)));
            Set(login, "buttonLogin", ButtonOn(canvas, "btnLogin", "Anmelden", Vector2.zero));
            login.eventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
        });
        Scene("Loading", () => new GameObject("Loading").AddComponent<Loading>());
        Scene("Play", () =>
        {
            var canvas = Canvas("ChatCanvas");
            var chat = new GameObject("SimpleChatHandler").AddComponent<SimpleChatHandler>();
            chat.input = Field(canvas, "ChatInput", new Vector2(0f, -300f));
            chat.sendButton = ButtonOn(canvas, "btnSend", "Senden", new Vector2(200f, -300f));
            chat.chatMessagesText = Label(canvas.transform, "ChatMessages", "");
        });
        Scene("Pause", () => { });
    }

    /// <summary>Registers a scene; the player log notes each load, as the scene list of a player would.</summary>
    private static void Scene(string name, System.Action build)
        => Engine.RegisterScene(name, () => { Debug.Log("[Player] scene " + name + " loaded"); build(); });

    private static Canvas Canvas(string name)
        => new GameObject(name, typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();

    private static InputField Field(Canvas canvas, string name, Vector2 position)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(InputField));
        go.transform.SetParent(canvas.transform, false);
        var rect = (RectTransform)go.transform;
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(320f, 30f);
        var field = go.GetComponent<InputField>();
        field.placeholder = Label(go.transform, "Placeholder", "");
        field.textComponent = Label(go.transform, "Text", "");
        return field;
    }

    private static Button ButtonOn(Canvas canvas, string name, string text, Vector2 position)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(canvas.transform, false);
        var rect = (RectTransform)go.transform;
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(160f, 30f);
        Label(go.transform, "Text", text);
        return go.GetComponent<Button>();
    }

    private static Text Label(Transform parent, string name, string text)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Text));
        go.transform.SetParent(parent, false);
        var label = go.GetComponent<Text>();
        label.text = text;
        return label;
    }

    /// <summary>A private [SerializeField] field, set as the editor sets it.</summary>
    private static void Set(object target, string field, object value)
        => target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
            .SetValue(target, value);
}
