/*
 * Builds a client-side NPC from a model prefab and server spawn data. The result is an outer root
 * holding a kinematic character object, whose pivot carries a mesh root with a copy of the model.
 * The copy is either coloured with a cached per-kind tint or handed to the body-asset appearance,
 * animation and equipment renderers. The motor is then placed in floating-origin space and
 * configured from the shared settings, and finally OnAfterSpawnNpc subscribers receive the
 * finished controller.
 */
using System;
using System.Collections.Generic;
using forever.Networking.Types;
using forever.Terrain;
using forever.Terrain.Unity;
using KinematicCharacterController;
using KinematicCharacterController.Examples;
using UnityEngine;

public static class NpcSpawner
{
    public delegate void OnSpawnPlayer(ExampleCharacterController cc);

    /// <summary>
    /// Raised as the last step of SpawnNpc, after the character is configured and parented, so
    /// handlers always see a complete controller.
    /// </summary>
    public static event OnSpawnPlayer OnAfterSpawnNpc;

/* The tint fallback for animated humanoids. A real body asset carries
 * its own appearance; this only colours the legacy cylinder model. */

    private static readonly Dictionary<string, Color> KindTints = 
        new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            ["Wanderer"] = new Color(0.45f, 0.62f, 0.85f),
            ["Named"] = new Color(0.62f, 0.38f, 0.78f),
            ["Giant"] = new Color(0.55f, 0.42f, 0.28f),
            ["Dragon"] = new Color(0.82f, 0.22f, 0.18f)
        };

    /// <summary>
    /// Cache of tinted material copies keyed by kind plus source material instance id. Every NPC of
    /// one kind that shares a source material reuses a single copy instead of allocating a Material
    /// per spawn. Nothing in this class removes entries.
    /// </summary>
    private static readonly Dictionary<string, Material> tintMaterials = 
        new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An empty or unknown kind leaves the model untouched. Otherwise each child renderer's shared
    /// material is swapped for a cached tinted copy, and renderers with no shared material are
    /// skipped.
    /// </summary>
    private static void ApplyKindTint(GameObject model, string kind)
    {
        if (string.IsNullOrEmpty(kind) || !KindTints.TryGetValue(kind, out Color tint)) return;
        foreach (var renderer in model.GetComponentsInChildren<Renderer>())
        {
            if (renderer.sharedMaterial == null) continue;
            // Example: kind "Giant" and a material with instance id 1234 give key "Giant|1234".
            // The comparer ignores case, so kind "giant" hits the same entry.
            string key = kind + "|" + renderer.sharedMaterial.GetInstanceID();
            if (!tintMaterials.TryGetValue(key, out Material material))
            {
                material = new Material(renderer.sharedMaterial)
                {
                    name = renderer.sharedMaterial.name + "-" + kind
                };
                // Both properties are checked so that shaders exposing either _BaseColor or _Color
                // get tinted. A shader with neither still yields a cached, untinted copy.
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
                if (material.HasProperty("_Color")) material.color = tint;
                tintMaterials[key] = material;
            }
            // Assigning sharedMaterial rather than material keeps Unity from creating a
            // per-renderer instance, which is what makes the cache effective.
            renderer.sharedMaterial = material;
        }
    }


    /// <summary>
    /// Returns the outer NpcInstance object. npcId only feeds object names, so duplicate ids
    /// produce duplicate names but cause no conflict here.
    /// </summary>
    public static GameObject SpawnNpc(
        GameObject model,
        SpawnObjectData spawnObjectData,
        int npcId = 1)
    {
        var npc = new GameObject("NpcInstance-" + npcId);
        var ccGameObject = new GameObject("Character-" + npcId);
        // The body is kinematic with Unity gravity off because the KinematicCharacterMotor moves
        // it. Gravity reaches the character only through cc.Gravity.
        var rigidbody = ccGameObject.AddComponent<Rigidbody>();
        rigidbody.useGravity = false;
        rigidbody.isKinematic = true;
        var cc = ccGameObject.AddComponent<ExampleCharacterController>();

        var pivot = new GameObject("Root-" + npcId);

        var meshRoot = new GameObject("Meshes-" + npcId);
        
        // Works on a copy so the caller's template is never reparented or recoloured. From here
        // on, model refers to the copy.
        model = UnityEngine.Object.Instantiate(model);
        model.name = "Model-" + npcId;

        // Only drive the legacy material tint for procedural cylinders.
        // A replicated CharacterBody carries its own baked appearance
        // (CharacterAppearanceRenderer), and tinting it re-coloured the
        // eyes/skin through the live soul (the NPC eye-colour bug). So:
        // real body -> leave the prefab's own materials alone.
        if (string.IsNullOrEmpty(spawnObjectData.NetEntityData.bodyAsset))
        {
            ApplyKindTint(model, spawnObjectData.NetEntityData.worldEntityType);
        }
        else
        {
            CharacterAppearanceRenderer.Apply(model,
                spawnObjectData.NetEntityData.appearanceJson,
                spawnObjectData.NetEntityData.bodyAsset,
                spawnObjectData.WorldEntityId);
            CharacterAnimationDriver.AttachIfAnimated(model);
            CharacterEquipmentRenderer.Attach(
                model, spawnObjectData.WorldEntityId,
                spawnObjectData.NetEntityData.bodyAsset);
        }

        model.transform.parent = meshRoot.transform;
        meshRoot.transform.parent = pivot.transform;

        // Raises the visuals one unit, matching the capsule set below (radius 0.5, height 2, y
        // offset 1), whose centre also sits one unit up.
        meshRoot.transform.localPosition = Vector3.up;

        pivot.transform.parent = ccGameObject.transform;

        cc.Motor = ccGameObject.AddComponent<KinematicCharacterMotor>();
        cc.Motor.SetCapsuleDimensions(0.5f, 2f, 1f);
/* The server simulates in planet-local space; the scene is rebased
 * around this client's floating origin, so the spawn point must be
 * translated into the same frame or the NPC stands off-planet. */
        var local = FloatingOrigin.ToLocal(new Vector3(
        spawnObjectData.NetEntityData.positionX,
        spawnObjectData.NetEntityData.positionY,
        spawnObjectData.NetEntityData.positionZ));

        var rotation = new Quaternion(
        spawnObjectData.NetEntityData.rotationX,
        spawnObjectData.NetEntityData.rotationY,
        spawnObjectData.NetEntityData.rotationZ,
        spawnObjectData.NetEntityData.rotationW);

        var gameSettings = GameSettings.Shared;
        
        // Passing true bypasses interpolation, so the NPC appears directly at the spawn point
        // instead of sliding there.
        cc.Motor.SetPositionAndRotation(local, rotation, true);
        
        // NPCs use the fixed default gravity vector from settings, unlike the player's radial
        // planet gravity.
        cc.Gravity = new Vector3(
         x: gameSettings.Controller.DefaultCharacterControllerGravityX,
         y: gameSettings.Controller.DefaultCharacterControllerGravityY,
         z: gameSettings.Controller.DefaultCharacterControllerGravityZ
        );
        cc.BonusOrientationMethod = BonusOrientationMethod.TowardsGravity;
        cc.MaxStableMoveSpeed = gameSettings.Controller.MaxStableMoveSpeed;
        cc.MaxAirMoveSpeed = gameSettings.Controller.MaxAirMoveSpeed;
        cc.JumpUpSpeed = gameSettings.Controller.JumpUpSpeed;
        // The controller turns MeshRoot to show orientation, so it must be the node holding the
        // model.
        cc.MeshRoot = meshRoot.transform;

        // Parenting happens last, once the character is fully configured, and only then are
        // listeners notified.
        ccGameObject.transform.parent = npc.transform;
        OnAfterSpawnNpc?.Invoke(cc);
        return npc;
    }
}
