/*
 * Drives a body's Animator from the character's own movement. Each LateUpdate measures horizontal
 * and vertical speed from the transform's frame-to-frame displacement, smooths both, and writes
 * them together with posture, grounded, jump and roll state. That state comes from the parent
 * controller's MotionSnapshot when an enabled controller is found, and otherwise from the packed
 * value last passed to SetRemoteMotion. Awake picks the first child Animator whose controller has
 * a float Speed parameter and records which optional parameters exist with the expected type, so
 * later writes skip the absent ones. While a work action is active and the character stands still
 * on the ground, the Interact trigger repeats.
 */
using UnityEngine;

/// <summary>Local input and remote snapshots drive the same body animator contract.</summary>
[DisallowMultipleComponent]
public sealed class CharacterAnimationDriver : MonoBehaviour
{
    /// <summary>
    /// Horizontal speeds above this many units per second are treated as teleports or hitches, and
    /// the whole frame is skipped.
    /// </summary>
    private const float MaxPlausibleSpeed = 30.0f;
    /// <summary>
    /// Rate of the exponential smoothing, where the blend factor is 1 - exp(-rate * dt); at dt
    /// 0.016 that closes about 0.15 of the gap per frame.
    /// </summary>
    private const float SmoothingRate = 10.0f;
    private static readonly int SpeedId = Animator.StringToHash("Speed");
    private static readonly int PostureId = Animator.StringToHash("Posture");
    private static readonly int GroundedId = Animator.StringToHash("Grounded");
    private static readonly int VerticalSpeedId = Animator.StringToHash("VerticalSpeed");
    private static readonly int JumpId = Animator.StringToHash("Jump");
    private static readonly int RollId = Animator.StringToHash("Roll");
    private static readonly int InteractId = Animator.StringToHash("Interact");

    private Animator animator;
    private Vector3 lastPosition;
    private float speed;
    private float verticalSpeed;
    /// <summary>
    /// Each flag is set in Awake only when the parameter exists with the type ApplyMotion writes; a
    /// parameter with the same name but another type leaves its flag false.
    /// </summary>
    private bool hasPosture, hasGrounded, hasVerticalSpeed, hasJump, hasRoll, hasInteract;
    private bool controllerResolved;
    private KinematicCharacterController.Examples.ExampleCharacterController controller;
    private InputClient input;
    /// <summary>
    /// shownMotion holds the last snapshot applied, and the next snapshot is compared against it to
    /// detect jump and roll edges; both snapshots start from the packed value 0.
    /// </summary>
    private forever.RuntimeSupport.CharacterMotionSnapshot remoteMotion =
        forever.RuntimeSupport.CharacterMotionSnapshot.Unpack(0);
    private forever.RuntimeSupport.CharacterMotionSnapshot shownMotion =
        forever.RuntimeSupport.CharacterMotionSnapshot.Unpack(0);
    private forever.RuntimeSupport.CharacterWorkAction remoteWork;
    /// <summary>
    /// Unscaled time at which the next work Interact trigger may fire; 0 lets it fire on the next
    /// eligible frame.
    /// </summary>
    private float nextWorkGesture;
    public float Speed { get { return speed; } }
    public forever.RuntimeSupport.CharacterMotionSnapshot Motion { get { return shownMotion; } }
    public bool AnimatesPosture { get { return hasPosture; } }

    /// <summary>
    /// Returns null without adding anything when no child Animator has a float Speed parameter, and
    /// reuses an existing driver instead of adding a second one.
    /// </summary>
    public static CharacterAnimationDriver AttachIfAnimated(GameObject body)
    {
        if (body == null || FindSpeedAnimator(body) == null)
            return null;
        var driver = body.GetComponent<CharacterAnimationDriver>();
        return driver != null ? driver : body.AddComponent<CharacterAnimationDriver>();
    }

    /// <summary>
    /// The motion snapshot and the work action are decoded from the same packed int, and they are
    /// used in LateUpdate only while no enabled controller is found.
    /// </summary>
    public void SetRemoteMotion(int packed)
    {
        remoteMotion = forever.RuntimeSupport.CharacterMotionSnapshot.Unpack(packed);
        remoteWork = forever.RuntimeSupport.CharacterWorkAnimation.Unpack(packed);
    }

    public void PlayInteract()
    {
        if (animator != null && hasInteract)
            animator.SetTrigger(InteractId);
    }

    /// <summary>
    /// The parameter list is scanned on every call, and an error is logged instead of setting a
    /// trigger that the controller lacks.
    /// </summary>
    public void PlayInventory()
    {
        if (animator == null)
            return;
        int id = Animator.StringToHash("Inventory");
        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.nameHash == id && parameter.type == AnimatorControllerParameterType.Trigger)
            {
                animator.SetTrigger(id);
                return;
            }
        }
        Debug.LogError("[CharacterAnimationDriver] Required inventory animation trigger is missing.");
    }

    public void PlayToolAction(string itemKey)
    {
        if (animator == null)
            return;
        // Any key other than "Axe", null included, maps to the Mine trigger.
        string expected = itemKey == "Axe" ? "Chop" : "Mine";
        int id = Animator.StringToHash(expected);
        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.nameHash == id && parameter.type == AnimatorControllerParameterType.Trigger)
            {
                animator.SetTrigger(id);
                return;
            }
        }
        Debug.LogError("[CharacterAnimationDriver] Required tool animation trigger is missing: " + itemKey);
    }

    /// <summary>
    /// Inactive children are included, animators without a controller are skipped, and the first
    /// match in GetComponentsInChildren order is returned.
    /// </summary>
    private static Animator FindSpeedAnimator(GameObject body)
    {
        var animators = body.GetComponentsInChildren<Animator>(true);
        for (int i = 0; i < animators.Length; i++)
        {
            if (animators[i].runtimeAnimatorController == null)
                continue;
            var parameters = animators[i].parameters;
            foreach (AnimatorControllerParameter parameter in parameters)
            {
                if (parameter.nameHash == SpeedId &&
                    parameter.type == AnimatorControllerParameterType.Float)
                {
                    return animators[i];
                }
            }
        }
        return null;
    }

    private void Awake()
    {
        animator = FindSpeedAnimator(gameObject);
        if (animator == null)
        {
            // Only this component is removed when no suitable animator exists, and the GameObject
            // is left in place.
            Destroy(this);
            return;
        }
        // With root motion off, clips cannot move the transform that speed is measured from.
        animator.applyRootMotion = false;
        var parameters = animator.parameters;
        foreach (AnimatorControllerParameter parameter in parameters)
        {
            if (parameter.nameHash == PostureId)
                hasPosture = parameter.type == AnimatorControllerParameterType.Int;
            else if (parameter.nameHash == GroundedId)
                hasGrounded = parameter.type == AnimatorControllerParameterType.Bool;
            else if (parameter.nameHash == VerticalSpeedId)
                hasVerticalSpeed = parameter.type == AnimatorControllerParameterType.Float;
            else if (parameter.nameHash == JumpId)
                hasJump = parameter.type == AnimatorControllerParameterType.Trigger;
            else if (parameter.nameHash == RollId)
                hasRoll = parameter.type == AnimatorControllerParameterType.Trigger;
            else if (parameter.nameHash == InteractId)
                hasInteract = parameter.type == AnimatorControllerParameterType.Trigger;
        }
        // Seeding the previous position makes the first frame measure zero movement instead of the
        // distance from the origin.
        lastPosition = transform.position;
    }

    private void LateUpdate()
    {
        Vector3 position = transform.position;
        Vector3 delta = position - lastPosition;
        // The previous position is updated before the early returns, so a zero-deltaTime frame
        // does not pile its movement into the next frame's delta.
        lastPosition = position;
        float deltaTime = Time.deltaTime;
        if (deltaTime <= 0.0f || animator == null)
            return;
        ResolveController();

        // Continuity is smoothed. Teleports and render hitches never become a impossible foot-speed spike.
        Vector3 up = transform.up;
        // The displacement is split along the body's up axis. For a delta of (0.1, 0.05, 0) over
        // 0.02 s with Y up, measured is 5 and the vertical speed is 2.5.
        float vertical = Vector3.Dot(delta, up);
        float measured = (delta - up * vertical).magnitude / deltaTime;
        // On a rejected frame the smoothed values and every animator parameter keep their previous
        // values.
        if (measured > MaxPlausibleSpeed)
            return;
        speed = Mathf.Lerp(speed, measured, 1.0f - Mathf.Exp(-SmoothingRate * deltaTime));
        // Speed snaps to zero only when both the smoothed and the raw value are tiny, so the
        // exponential tail does not leave idle in a faint walk blend.
        if (speed < 0.02f && measured < 0.02f)
            speed = 0.0f;
        verticalSpeed = Mathf.Lerp(verticalSpeed, vertical / deltaTime,
            1.0f - Mathf.Exp(-SmoothingRate * deltaTime));
        animator.SetFloat(SpeedId, speed);
        ApplyMotion(controller != null && controller.enabled ? controller.MotionSnapshot : remoteMotion);
        // The local work action needs both an InputClient and an enabled controller; otherwise the
        // remote action is used.
        var actorWork = input != null && controller != null && controller.enabled
            ? input.AuthoritativeWorkAction : remoteWork;
        // Having no work action, being airborne, rolling, not standing, or moving faster than 0.3
        // resets the timer, so the gesture fires as soon as the character settles and then every
        // 1.5 unscaled seconds.
        if (actorWork == forever.RuntimeSupport.CharacterWorkAction.None || !shownMotion.Grounded ||
            shownMotion.Rolling || shownMotion.Posture != forever.RuntimeSupport.CharacterPosture.Standing ||
            speed > 0.3f) nextWorkGesture = 0.0f;
        else if (hasInteract && Time.unscaledTime >= nextWorkGesture) {
            animator.SetTrigger(InteractId);
            nextWorkGesture = Time.unscaledTime + 1.5f;
        }
        // During a local roll, the Roll state's normalized time follows the roll's progress. With
        // a duration of 0.6, a recovery of 0.4 and 0.25 remaining, it plays at 1 - 0.25 / 1.0 =
        // 0.75.
        if (controller != null && controller.enabled && controller.Rolling)
        {
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            if (state.IsName("Roll"))
            {
                float rollDuration = controller.RollDuration + controller.RollRecoveryDuration;
                animator.Play(state.fullPathHash, 0,
                    Mathf.Clamp01(1.0f - controller.RollRemaining / rollDuration));
            }
        }
    }

    /// <summary>
    /// Parent components are looked up only once, so a controller or input added later is not seen.
    /// </summary>
    private void ResolveController()
    {
        if (controllerResolved)
            return;
        controllerResolved = true;
        controller = GetComponentInParent<KinematicCharacterController.Examples.ExampleCharacterController>();
        input = GetComponentInParent<InputClient>();
        // When the animator has a Posture parameter, the controller's crouch mesh scaling is
        // turned off and posture is shown through animation instead.
        if (controller != null && hasPosture)
            controller.ScaleMeshWhenCrouched = false;
    }

    private void ApplyMotion(forever.RuntimeSupport.CharacterMotionSnapshot motion)
    {
        if (hasPosture)
            animator.SetInteger(PostureId, (int)motion.Posture);
        if (hasGrounded)
            animator.SetBool(GroundedId, motion.Grounded);
        if (hasVerticalSpeed)
            animator.SetFloat(VerticalSpeedId, verticalSpeed);
        // Jump fires when the sequence number changes rather than on a flag, so each jump triggers
        // once even when snapshots repeat.
        if (hasJump && motion.JumpSequence != shownMotion.JumpSequence)
            animator.SetTrigger(JumpId);
        // Roll fires only on the edge from not rolling to rolling.
        if (hasRoll && motion.Rolling && !shownMotion.Rolling)
            animator.SetTrigger(RollId);
        // This assignment must stay after the edge checks above, because they compare against the
        // previous snapshot.
        shownMotion = motion;
    }
}
