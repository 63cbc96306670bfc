using System.IO;
using UnityEngine;

[System.Serializable]
public class GameSettings
{
    public const float InputClientMaxPositionError = 0.1f;  // Up to this error, the server will not move carrying rigidbodies if the client detected a collision
    public const float InputClientMaxRotationError = 0.1f;  // Same as above, for rotation

    public PlanetSettings Planet;
    public ControllerSettings Controller;
    public MotorSettings Motor;

    private static GameSettings shared;
    /// <summary>Server-provided canonical settings (exact compact JSON); overrides the local JSON.</summary>
    private static string serverJson;

    /// <summary>
    /// The first access loads the settings. A load that throws leaves shared null, so the next
    /// access tries again.
    /// </summary>
    public static GameSettings Shared => shared ?? (shared = LoadFromJSON());

    /// <summary>True once the server's settings arrived over the protocol (canonical for this run).</summary>
    public static bool FromServer => serverJson != null;

    /// <summary>
    /// This is null until server settings arrive. The hash is recomputed on every access.
    /// </summary>
    public static string ServerSettingsHash => serverJson == null ? null : forever.RuntimeSupport.SettingsSync.Hash(serverJson, 16384);

    /// <summary>
    /// These are the exact server bytes as text, not a re-serialized copy, so a hash of them stays
    /// stable.
    /// </summary>
    public static string ServerSettingsJson => serverJson;

    /// <summary>
    /// Server settings are authoritative: replacing the local player-settings FILE would
    /// desynchronize movement simulation, so only a differing local file is reported (never written).
    /// </summary>
    public static void ApplyServerSettings(string json)
    {
        // Parsing first means invalid server JSON throws before serverJson or shared change.
        var settings = Parse(json);
        string localText = null;
        // Any read failure leaves localText null, and the log then reports the file as missing.
        try
        {
            string filePath = forever.RuntimeSupport.RuntimePaths.PlayerSettingsPath();
            if (System.IO.File.Exists(filePath))
            {
                localText = System.IO.File.ReadAllText(filePath);
            }
        }
        catch (System.Exception)
        {
            // The local file is only a diagnostic comparison.
        }
        // Structural comparison avoids false mismatches from serializer whitespace or field order.
        bool localDiffers;
        try
        {
            localDiffers = localText != null
                && !JsonUtility.ToJson(Parse(localText)).Equals(JsonUtility.ToJson(settings));
        }
        catch (System.Exception)
        {
            // A local file that cannot be parsed is reported as differing.
            localDiffers = true;
        }
        // Both are set together, so Shared and a default LoadFromJSON agree.
        serverJson = json;
        shared = settings;
        forever.UnityLogger.UnityLogger.Info(string.Format(
            "[GameSettings] using server settings (MaxStableMoveSpeed={0}, gravity={1}; local file {2})",
            settings.Controller.MaxStableMoveSpeed, settings.Planet.GravityStrength,
            localText == null ? "missing" : localDiffers ? "differs and is ignored" : "identical"));
    }

    public static GameSettings LoadFromJSON(string filePath = null)
    {
        // Only the default path defers to the server. An explicit path always reads that file.
        if (filePath == null && serverJson != null)
        {
            // Each call parses anew and returns a separate instance, not Shared.
            return Parse(serverJson);   // canonical authority (HELLO packet) beats the local file
        }
        filePath = filePath ?? forever.RuntimeSupport.RuntimePaths.PlayerSettingsPath();
        if (!File.Exists(filePath))
        {
            // Without server settings a missing file is fatal, because every consumer needs all
            // three sections.
            throw new FileNotFoundException("Player settings missing. Run SetupLocalhostForDev.ps1 or set FOREVER_PLAYER_SETTINGS_PATH/-playerSettingsPath.", filePath);
        }
        return Parse(File.ReadAllText(filePath));
    }

    private static GameSettings Parse(string json)
    {
        GameSettings settings = JsonUtility.FromJson<GameSettings>(json);
        // ApplyServerSettings reads Controller and Planet right after parsing, so a null section
        // is rejected here and not at first use.
        if (settings == null || settings.Planet == null || settings.Controller == null || settings.Motor == null)
        {
            throw new InvalidDataException("Player settings must contain Planet, Controller and Motor.");
        }
        return settings;
    }

    [System.Serializable]
    public class PlanetSettings
    {
        // Gravity
        public float GravityStrength;

        // Orbit
        public float OrbitAxisX;
        public float OrbitAxisY;
        public float OrbitAxisZ;
        public float OrbitSpeed;
    }

    [System.Serializable]
    public class ControllerSettings
    {
        ///<summary>
        /// Max movement speed when character is grounded
        ///<summary>
        public float MaxStableMoveSpeed;

        ///<summary>
        /// How fast the character can adapt from and to stable movement
        ///<summary>
        public float StableMovementSharpness;

        /// <summary>
        /// How fast the character rotates when grounded
        ///<summary>
        public float OrientationSharpness;
        public string OrientationMethod;  // enum: TowardsCamera, TowardsGravity, TowardsGroundSlopeAndGravity
        
        ///<summary>
        /// Max movement speed when not grounded
        ///<summary>
        public float MaxAirMoveSpeed;

        ///<summary>
        /// Acceleration speed when in the air
        ///<summary>
        public float AirAccelerationSpeed;
        public float Drag;
        public bool AllowJumpingWhenSliding;
        public float JumpUpSpeed;
        public float JumpScaleableForwardSpeed;
        public float JumpPreGroundingGraceTime;
        public float JumpPostGroundingGraceTime;

        ///<summary>
        /// Player can be floating all the time at higher altitudes. The below values defines a fake gravity if a character gets higher than a certain threshold.
        ///<summary>
        public float DefaultCharacterControllerGravityX;
        public float DefaultCharacterControllerGravityY;
        public float DefaultCharacterControllerGravityZ;

        public string BonusOrientationMethod;    // enum: None, TowardsCamera, TowardsGravity, TowardsGroundSlopeAndGravity
        public float BonusOrientationSharpness;

        /// <summary>
        /// Crouching and speed factor
        /// </summary>
        public float CrouchedCapsuleHeight;
        public float CrouchedSpeedFactor;

        /// <summary>
        /// Rolling
        /// </summary>
        public float RollSpeed;
        public float RollDuration;
        public float RollRecoveryDuration;
        public float JumpGravityFactor;
        public float RollCooldown;

        /// <summary>
        /// Proning
        /// </summary>
        public float ProneCapsuleHeight;
        public float ProneSpeedFactor;

        /// <summary>
        /// Swimming
        /// </summary>
        public float SwimSpeed;
        public float SwimSharpness;
    }

    [System.Serializable]
    public class MotorSettings
    {
        ///<summary>
        /// The player body, mostly we are acting with a capsule collider only. Later we can
        /// add different kind of shapes, however on server side we can handle this more simple,
        /// due to we are acting as real authorative.
        ///<summary>
        public float CapsuleRadius;
        public float CapsuleHeight;
        public float CapsuleYOffset;

        /// <summary>
        /// Detects a grounded state when the character gets as close as the offset value.
        /// That means even we have a capsule e.g. 30 cm above the ground, we will be detect this
        /// as a grounded situation and start sticking movement to ground.
        /// 
        /// Small offset value will cause a jalouied character movement, floating above ground and not
        /// sticking to ground when walking.
        ///<summary>
        public float GroundDetectionExtraDistance;
        public float MaxStableSlopeAngle;
        public bool DiscreteCollisionEvents;

        /// <summary>
        /// Modify the character to ground upward motion.
        /// </summary>
        public string StepHandling;    // enum : None, ExtraCollisionCast, Extra, Standard, Auto
        public float MaxStepHeight;
        public bool AllowSteppingWithoutStableGrounding;
        public float MinRequiredStepDepth;

        /// <summary>
        /// Handles ledge and peak up ward moves
        /// </summary>
        public bool LedgeAndDenivelationHandling;
        
        /// <summary>
        /// Depending on character body size, handle kinetic collissions.
        /// </summary>
        public string RigidbodyInteractionType;    // enum: None, Kinematic, SimulatedDynamic
        public float SimulatedCharacterMass;
        public bool PreserveAttachedRigidbodyMomentum;       // If in range of interaction velocity is client adopted 

        /// <summary>
        /// Plane constraint is set up to protect from floating above a plane, so its still acting on a
        /// planetary world. The character can not float above little hills, the axis is to be set related the planet you are acting on.
        /// </summary>
        public bool HasPlanarConstraint;
        public float PlanarConstraintAxisX;
        public float PlanarConstraintAxisY;
        public float PlanarConstraintAxisZ;

        public int MaxMovementIterations;
        public int MaxDecollisionIterations;
        public bool CheckMovementInitialOverlaps;
        public bool KillVelocityWhenExceedMaxMovementIterations;
        public bool KillRemainingMovementWhenExceedMaxMovementIterations;
    }
}
