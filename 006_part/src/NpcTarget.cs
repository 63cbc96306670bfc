using UnityEngine;

// A clickable trigger capsule for a character, on its own layer that is kept
// out of all physics collisions.
public class NpcTarget : MonoBehaviour
{
    public const float Radius = 0.45f;

    public const float Height = 2f;

    public const int Layer = 8;

    public string Id;
    public bool IsPlayer;
    public CapsuleCollider Capsule;
    static bool layerIsolated;

    public static NpcTarget Attach(Transform root, string id, bool isPlayer = false)
    {
        // The static flag limits this to once per process; the loop also covers the layer itself.
        // IgnoreLayerCollision leaves raycasts untouched, so the capsule can still be picked.
        if (!layerIsolated)
        {
            // The click layer collides with nothing; done once.
            for (int layer = 0; layer < 32; layer++)
                Physics.IgnoreLayerCollision(Layer, layer, true);
            layerIsolated = true;
        }

        // Only this child sits on the click layer; the NpcTarget component goes on root.
        GameObject child = new GameObject("NpcClickTarget") { layer = Layer };
        child.transform.SetParent(root, false);
        var cap = child.AddComponent<CapsuleCollider>();
        cap.isTrigger = true;
        // A player's capsule is centred on its root, an NPC's stands on it.
        cap.radius = Radius;
        cap.height = Height;
        // An NPC's capsule spans 0 to 2 above its root.
        cap.center = isPlayer ? Vector3.zero : new Vector3(0f, Height * 0.5f, 0f);

        NpcTarget t = root.gameObject.AddComponent<NpcTarget>();
        t.Id = id;
        t.IsPlayer = isPlayer;
        t.Capsule = cap;
        return t;
    }

    /// The box enclosing the click capsule, in the capsule's local space.
    public void Box(out Matrix4x4 toWorld, out Bounds local)
    {
        // Without a capsule, the box uses this transform and a centre one unit up, matching a
        // standing capsule. Its size is 0.9 × 2 × 0.9.
        toWorld = Capsule != null ? Capsule.transform.localToWorldMatrix : transform.localToWorldMatrix;
        local = new Bounds(
            Capsule != null ? Capsule.center : Vector3.up,
            new Vector3(Radius + Radius, Height, Radius + Radius));
    }

    /// The reported name of the player or NPC, or the localized "unknown".
    public string DisplayName =>
        (IsPlayer ? NetEntityUpdateHandler.TryGetPlayerName(Id, out string name) : NetEntityUpdateHandler.TryGetNpcName(Id, out name)) && !string.IsNullOrEmpty(name)
            ? name
            : Localization.Ui("unknown");
}
