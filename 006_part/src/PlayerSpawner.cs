/*
 * Builds the locally controlled player: a kinematic character with body-asset visuals, a camera
 * follow point, and a motor placed in floating-origin space. The motor is tuned in a fixed order:
 * local config first, then MotionTuning overrides, then server movement settings. The new player
 * camera takes over as the only MainCamera, and input, sound and building components are wired to
 * it. Inventory and the player-only UI panels are attached to the LocalUser root, and
 * OnAfterSpawnPlayer fires last.
 */
using System;
using System.Runtime.InteropServices;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using KinematicCharacterController;
using KinematicCharacterController.Examples;
using UnityEngine;

public static class PlayerSpawner
{
    public delegate void OnSpawnPlayer(ExampleCharacterController cc);

    /// <summary>
    /// Raised at the very end of SpawnPlayer, after every component exists.
    /// </summary>
    public static event OnSpawnPlayer OnAfterSpawnPlayer;

    /// <summary>
    /// Builds a complete, locally-controlled player.
    /// </summary>
    public static void SpawnPlayer(
        GameObject model,
        SpawnObjectData spawnObjectData,
        out GameObject localUser,
        int localPlayerIndex = 1)
    {
        // localUser is the root of the whole player tree and is assigned before anything else, so
        // the out parameter always refers to the final object.
        localUser = new GameObject("LocalUser-" + localPlayerIndex);
        var ccGameObject = new GameObject("Character-" + localPlayerIndex);
        // The body is kinematic with Unity gravity off because the character motor moves it and
        // cc.Gravity supplies gravity.
        var rigidbody = ccGameObject.AddComponent<Rigidbody>();
        rigidbody.useGravity = false;
        rigidbody.isKinematic = true;
        var cc = ccGameObject.AddComponent<ExampleCharacterController>();

        var pivot = new GameObject("Root-" + localPlayerIndex);
        var meshRoot = new GameObject("Meshes-" + localPlayerIndex);

        // Instantiates a copy so the caller's template is not reparented.
        model = UnityEngine.Object.Instantiate(model);
        model.name = "Model-" + localPlayerIndex;
        
        var appearanceJson = spawnObjectData?.NetEntityData?.appearanceJson;
        // Unlike NpcSpawner, the player always goes through the body-asset renderers and never
        // uses the kind tint. No world entity id is passed to the appearance renderer.
        CharacterAppearanceRenderer.Apply(model, appearanceJson, spawnObjectData?.NetEntityData?.bodyAsset);
        CharacterAnimationDriver.AttachIfAnimated(model);
        CharacterEquipmentRenderer.Attach(model, spawnObjectData.WorldEntityId,spawnObjectData?.NetEntityData?.bodyAsset);

        model.transform.parent = meshRoot.transform;
        meshRoot.transform.parent = pivot.transform;
        pivot.transform.parent = ccGameObject.transform;

        // This point, 0.75 above the character origin, serves both as the camera target and as the
        // first-person eye for FirstPersonVisibility.
        var cameraFollowPoint = new GameObject("CameraTarget-" + localPlayerIndex);
        cameraFollowPoint.transform.parent = ccGameObject.transform;
        cameraFollowPoint.transform.localPosition = Vector3.up * 0.75f;

        cc.Motor = ccGameObject.AddComponent<KinematicCharacterMotor>();
        cc.Motor.SetCapsuleDimensions(0.5f, 2f, 1f);

        var position = new Vector3(
            spawnObjectData.NetEntityData.positionX,
            spawnObjectData.NetEntityData.positionY,
            spawnObjectData.NetEntityData.positionZ);
        
        var rotation = new Quaternion(
            spawnObjectData.NetEntityData.rotationX,
            spawnObjectData.NetEntityData.rotationY,
            spawnObjectData.NetEntityData.rotationZ,
            spawnObjectData.NetEntityData.rotationW);

        // Loads a fresh GameSettings instance, whereas NpcSpawner uses GameSettings.Shared.
        GameSettings gameSettings = GameSettings.LoadFromJSON();

        // Server spawns are planet-local; move into this client's rebased
        // scene before placing the walking body.
        cc.Motor.SetPositionAndRotation(FloatingOrigin.ToLocal(position), rotation, true);
        // Planet gravity points toward the core, so the character's "down" is
        // the radial direction the server reported.
        cc.Gravity = position.sqrMagnitude > 0.0001f
            ? -position.normalized * gameSettings.Planet.GravityStrength
            : new Vector3(
                x: gameSettings.Controller.DefaultCharacterControllerGravityX,
                y: gameSettings.Controller.DefaultCharacterControllerGravityY,
                z: gameSettings.Controller.DefaultCharacterControllerGravityZ
            );
        // Gravity above uses the planet-local position, not the rebased one, so it points at the
        // planet centre. For example, position (0, 100, 0) with GravityStrength 9.81 gives (0,
        // -9.81, 0). Within 0.01 of the centre (squared magnitude at most 0.0001) the direction is
        // undefined, so the configured default vector is used instead.
        cc.BonusOrientationMethod = BonusOrientationMethod.TowardsGravity;
        cc.MaxStableMoveSpeed = gameSettings.Controller.MaxStableMoveSpeed;
        // A zero or negative factor leaves the controller's own CrouchedSpeedFactor in place
        // rather than setting crouch speed to nothing.
        if (gameSettings.Controller.CrouchedSpeedFactor > 0f)
        {
            cc.CrouchedSpeedFactor = gameSettings.Controller.CrouchedSpeedFactor;
        }

        // Movement feel comes from config so it's tunable without a
        // rebuild; MotionTuning may override each value.
        {
            var moveCfg = gameSettings.Controller;
            cc.RollSpeed = MotionTuning.Resolve("RollSpeed", moveCfg.RollSpeed);
            cc.RollDuration = MotionTuning.Resolve("RollDuration", moveCfg.RollDuration);
            cc.RollCooldown = MotionTuning.Resolve("RollCooldown", moveCfg.RollCooldown);
            cc.ProneCapsuleHeight = MotionTuning.Resolve("ProneCapsuleHeight", moveCfg.ProneCapsuleHeight);
            cc.ProneSpeedFactor = MotionTuning.Resolve("ProneSpeedFactor", moveCfg.ProneSpeedFactor);
            cc.SwimSpeed = MotionTuning.Resolve("SwimSpeed", moveCfg.SwimSpeed);
            cc.SwimSharpness = MotionTuning.Resolve("SwimSharpness", moveCfg.SwimSharpness);
        }

        // These two values come straight from config and are not passed through MotionTuning.
        cc.MaxAirMoveSpeed = gameSettings.Controller.MaxAirMoveSpeed;
        cc.JumpUpSpeed = gameSettings.Controller.JumpUpSpeed;

        // Server-authoritative movement: applied last, the server's settings
        // beat local config for the keys they carry.
        if (GameSettings.FromServer)
        {
            // Only runs when the settings came from the server; otherwise the local and
            // MotionTuning values stand.
            cc.ApplyMovementTuning(GameSettings.ServerSettingsJson);
        }

        cc.MeshRoot = meshRoot.transform;
        cc.CameraFollowPoint = cameraFollowPoint.transform;

        ccGameObject.transform.parent = localUser.transform;

        var cameraGameObject = new GameObject("Camera-" + localPlayerIndex);

        // One camera: every other MainCamera is untagged and disabled, and
        // the player camera carries the MainCamera tag.
        foreach (var stale in Camera.allCameras)
        {
            // Every camera tagged MainCamera is demoted and disabled. The new camera has no Camera
            // component yet and is untagged during this loop, so it is never caught.
            if (stale.CompareTag("MainCamera"))
            {
                stale.tag = "Untagged";
                stale.enabled = false;
            }
        }

        cameraGameObject.tag = "MainCamera";
        var characterCamera = cameraGameObject.AddComponent<ExampleCharacterCamera>();
        // Sets the camera's maximum distance to 40.
        characterCamera.MaxDistance = 40f;
        characterCamera.Camera = cameraGameObject.AddComponent<Camera>();
        characterCamera.Camera.clearFlags = CameraClearFlags.SolidColor;
        characterCamera.Camera.backgroundColor = Color.black;

        var playerComponent = localUser.AddComponent<ExamplePlayer>();
        playerComponent.Character = cc;
        playerComponent.CharacterCamera = characterCamera;
        playerComponent.ExternalInput = true;
        cameraGameObject.transform.parent = localUser.transform;
        
        var playerGo = new GameObject("Player-" + localPlayerIndex);
        playerGo.transform.parent = localUser.transform;
        
        // Input is attached to the character object and needs both the controller and the camera.
        var inputClient = ccGameObject.AddComponent<InputClient>();
        inputClient.Character = cc;
        inputClient.CharacterCamera = characterCamera;

        // First-person hides the avatar body.
        var visibility = meshRoot.AddComponent<FirstPersonVisibility>();
        // Hides the mesh root based on this camera and the eye point.
        visibility.ViewCamera = characterCamera.Camera;
        visibility.Eye = cameraFollowPoint.transform;
        ccGameObject.AddComponent<SoundPlayer>();

        // An AudioListener is added only if none is already there, so the camera never carries
        // two.
        if (characterCamera.GetComponent<AudioListener>() == null)
        {
            characterCamera.gameObject.AddComponent<AudioListener>();
        }

        var ct = localUser.AddComponent<ClickToBuild>();
        ct.LocalUserCharacterCamera = characterCamera.Camera;

        var inventoryComponent = localUser.AddComponent<InventoryComponent>();
        // Guid.Parse throws if WorldEntityId is null or not in GUID format. That would abort the
        // spawn after the character and camera already exist.
        inventoryComponent.Id = Guid.Parse(spawnObjectData.WorldEntityId);
        inventoryComponent.IsPlayer = true;
        // Player-only overlays live on this root so other actors stay clean.
        localUser.AddComponent<EquipmentPanel>();
        // Receives the same appearance JSON and body asset as the model, so the fitting panel
        // matches the rendered body.
        localUser.AddComponent<EquipmentFittingPanel>()
            .Configure(spawnObjectData?.NetEntityData?.appearanceJson, spawnObjectData?.NetEntityData?.bodyAsset);
        localUser.AddComponent<ItemBrowserPanel>();

        // World-space health bar above this character.
        var worldHud = localUser.AddComponent<WorldHud>();
        worldHud.Character = cc;

        var minimap = localUser.AddComponent<Minimap>();
        minimap.Character = cc;
        minimap.ViewCamera = characterCamera.Camera;

        // The world map gets its own camera and character references plus the minimap.
        var worldMap = localUser.AddComponent<WorldMap>();
        worldMap.Character = cc;
        worldMap.ViewCamera = characterCamera.Camera;
        worldMap.MinimapView = minimap;

        localUser.AddComponent<GlobeView>().Character = cc;

        localUser.AddComponent<GoapDashboardPanel>();
        // In-world labels over nearby dynamic entities.
        localUser.AddComponent<GoapFloatingLabels>();

        // Signed-in player's character attributes.
        localUser.AddComponent<CharacterInfoPanel>().Character = cc;

        // Lightweight server performance overlay.
        localUser.AddComponent<ServerPerfPanel>();
        localUser.AddComponent<ClientPerfMonitor>();
        localUser.AddComponent<FeedbackPanel>();
        localUser.AddComponent<FeedbackHistoryPanel>();

        // Live settings, always present so the player can tweak controls
        // and movement at runtime.
        localUser.AddComponent<CameraSettingsPanel>();

        // Previews the clips this body actually has.
        localUser.AddComponent<AnimationPreviewPanel>()
            .Configure(spawnObjectData?.NetEntityData?.appearanceJson, spawnObjectData?.NetEntityData?.bodyAsset);

        // Client-side craft UI.
        localUser.AddComponent<PlayerCraftPanel>();
        localUser.AddComponent<CraftingPanel>();

        localUser.AddComponent<ClientToast>();
        // Listeners run after every component has been added.
        OnAfterSpawnPlayer?.Invoke(cc);
    }

} 
