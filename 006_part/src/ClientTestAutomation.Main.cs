using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using forever.RuntimeSupport;
using forever.Terrain.Unity;
using UnityEngine;

/// <summary>
/// The robot's lifecycle: it starts itself when the command line names a player to log in as
/// (-autoPlayerName), then drives one scenario per frame and ends with its report (-autoReport) and
/// the exit code 0 (passed) or 1 (failed).
/// </summary>
public sealed partial class ClientTestAutomation : MonoBehaviour
{
    /// <summary>The movement test walks this long unless -autoMoveSeconds says otherwise; 0 skips it.</summary>
    const float DefaultMoveSeconds = 5f;
    /// <summary>Samples kept for -autoTraceNpc; later ones only mark the trace truncated.</summary>
    const int MaxNpcTraceSamples = 200000;
    const string EndToEndProfile = "e2e";
    bool liveStateRequested;
    bool autoJump;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Bootstrap()
    {
        // Without a player name there is nothing to log in as: a normal client stays untouched.
        if (instance || RuntimePaths.Option(Environment.GetCommandLineArgs(), "-autoPlayerName") == null) return;
        var host = new GameObject(nameof(ClientTestAutomation));
        DontDestroyOnLoad(host);
        host.AddComponent<ClientTestAutomation>();
    }

    void Awake()
    {
        instance = this;
        string[] args = Environment.GetCommandLineArgs();
        playerName = RuntimePaths.Option(args, "-autoPlayerName");
        reportPath = RuntimePaths.Option(args, "-autoReport");
        quitSeconds = Seconds(args, "-autoQuitSeconds", 0f);
        moveSeconds = Seconds(args, "-autoMoveSeconds", DefaultMoveSeconds);
        botPlaySeconds = Seconds(args, "-botPlaySeconds", float.PositiveInfinity);
        botStopFile = RuntimePaths.Option(args, "-botStopFile");
        int.TryParse(RuntimePaths.Option(args, "-autoNpcs"), NumberStyles.Integer, CultureInfo.InvariantCulture, out expectedNpcs);
        // One command per line; blank lines would go out as empty chat.
        string commandFile = RuntimePaths.Option(args, "-autoCommandFile");
        if (commandFile != null) autoCommands = File.ReadAllLines(commandFile).Where(line => line.Trim().Length > 0).ToArray();
        autoBots = RuntimePaths.Option(args, "-autoBots");
        teleportToPlayer = RuntimePaths.Option(args, "-autoTeleportPlayer");
        observePlayer = RuntimePaths.Option(args, "-autoObservePlayer");
        tracedNpc = RuntimePaths.Option(args, "-autoTraceNpc");
        interactionsEnabled = Flag(args, "-autoInteractions");
        liveStateRequested = Flag(args, "-autoLiveState");
        expectGoap = Flag(args, "-autoGoap");
        expectVersionMismatch = Flag(args, "-autoExpectVersionMismatch");
        autoJump = Flag(args, "-autoJump");
        Application.logMessageReceivedThreaded += CountLog;
        if (tracedNpc != null)
        {
            NetEntityUpdateHandler.DiagnosticSample += (data, receivedAt) => ObserveTracedNpcs("sample", data.worldEntityId,
                receivedAt, data.sampleTime, new Vector3(data.positionX, data.positionY, data.positionZ));
            NetEntityUpdateHandler.DiagnosticRender += (id, target, now, renderTime) =>
                ObserveTracedNpcs("render", id, now, renderTime, target.ToWorldVector3());
        }
        Debug.Log(Tag + $"started player={playerName};report={reportPath};quitSeconds={quitSeconds}");
        // Read here, before the first scene: settings and the bot launcher ask ClientBotDriver.IsBot.
        try { botProfile = ClientBotDriver.ProfileFromArguments(); }
        catch (ArgumentException error) { Finish(false, error.Message); }
        // The "e2e" bot is this robot's own interaction walk (its chat step says "e2e chat"), not a driver profile.
        if (botProfile == EndToEndProfile) interactionsEnabled = true;
    }

    void Update()
    {
        if (finished) return;
        float now = Time.realtimeSinceStartup;
        if (botStopFile != null && File.Exists(botStopFile)) { EndBot("stop_file"); return; }
        if (quitSeconds > 0f && now > quitSeconds)
        {
            if (botProfile != null) EndBot("quit_seconds");
            else Finish(false, FormattableString.Invariant($"No verdict within {quitSeconds} s: state={UnitySceneManager.GameState};step={step};liveStage={LiveStageName};loginFailure={ForeverLogin.LastFailure}"));
            return;
        }
        if (expectVersionMismatch)
        {
            // The server's refusal is the whole scenario; the login stays blocked meanwhile.
            if (ClientUpdateCheck.ServerRejected) Finish(true, "");
            return;
        }
        ObservePackets();
        DrainAutomationReplies();
        // Both run outside the world: the reconnect and the leave probe wait at the server selection.
        UpdateLiveReconnect();
        UpdateSessionProbe();
        if (finished) return;
        ForeverGameState state = UnitySceneManager.GameState;
        if (state == ForeverGameState.Login && !loginSubmitted)
        {
            var login = FindObjectOfType<ForeverLogin>();
            loginSubmitted = login != null && login.AutomationLogin(playerName, password);
            if (loginSubmitted) Debug.Log(Tag + "login_submitted player=" + playerName);
        }
        if (state != ForeverGameState.Play) return;
        InputClient input = FindObjectOfType<InputClient>();
        if (input == null || input.Character == null) return;
        if (playEnteredAt < 0f)
        {
            playEnteredAt = now;
            Debug.Log(Tag + "play_entered");
        }
        ObservePlayFrame(input);
        if (botProfile != null && botProfile != EndToEndProfile) { UpdateBot(input, now); return; }
        // The walk comes first; every scenario starts from where it landed.
        if (moveSeconds > 0f && (!moveFinished || landingDeadline >= 0f))
        {
            if (!moveFinished) UpdateMovement(input);
            else EvaluateMovement(input);
        }
        else if (!string.IsNullOrEmpty(observePlayer)) UpdateObserver(input);
        else if (liveStateRequested && !liveInteractionsDone) UpdateLiveInteractions(input);
        else if (interactionsEnabled && step < Step.Done) UpdateInteractions(input);
        else if (autoCommands != null) UpdateCommands(input);
        else if (NpcWaitOver(now)) FinishWithChecks(input);
    }

    /// <summary>Per-frame evidence of the play phase: spawn calm, NPC rate, frame times and the open probes.</summary>
    void ObservePlayFrame(InputClient input)
    {
        ObserveSpawnRotation();
        npcRate.Observe(Time.realtimeSinceStartupAsDouble, Volatile.Read(ref npcUpdates), NetEntityUpdateHandler.NpcCount > 0);
        // -autoJump holds the jump for as long as the character is in play.
        if (autoJump) jumpRequested = true;
        float frameMs = Time.unscaledDeltaTime * 1000f;
        if (playFrameMs.Count < MaxPlayFrames) playFrameMs.Add(frameMs);
        if (recordingMotion)
        {
            CharacterMotionSnapshot motion = input.Character.MotionSnapshot;
            motionFrames[motion.Posture] = motionFrames.TryGetValue(motion.Posture, out int frames) ? frames + 1 : 1;
            if (motion.Rolling) motionRollFrames++;
            if (!motion.Grounded) motionAirFrames++;
            motionDistance = Vector3.Distance(motionStart, input.Character.Motor.TransientPosition);
        }
        if (!recordingFrames) return;
        probeFrameMs.Add(frameMs);
        probeFrameTotalMs += frameMs;
        if (Input.GetAxisRaw("Mouse X") != 0f || Input.GetAxisRaw("Mouse Y") != 0f) probeLookFrames++;
        if (Input.GetMouseButtonDown(0)) probeLeftDown++;
        if (Input.GetMouseButtonDown(1)) probeRightDown++;
        if (Input.GetMouseButtonDown(2)) probeMiddleDown++;
        if (Input.GetMouseButton(0)) probeLeftHeld++;
        if (Input.GetMouseButton(1)) probeRightHeld++;
        if (Input.GetMouseButton(2)) probeMiddleHeld++;
        if (Cursor.lockState == CursorLockMode.Locked) probeLockedFrames++;
        Vector3 position = probeInput.Character.Motor.TransientPosition;
        float moved = Vector3.Distance(probePosition, position);
        probeDistance += moved;
        if (moved > 0f) probeMovingFrames++;
        probePosition = position;
        RecordFrameCapture();
    }

    /// <summary>The bot plays from its first frame in the world until its time, its QA plan or its stop file ends it.</summary>
    void UpdateBot(InputClient input, float now)
    {
        if (bot == null)
        {
            bot = gameObject.AddComponent<ClientBotDriver>();
            bot.Profile = botProfile;
            bot.PlayerName = playerName;
            botFinishAt = now + botPlaySeconds;
            Debug.Log(Tag + $"bot_started profile={botProfile};seconds={botPlaySeconds}");
        }
        bot.Tick(input);
        botPlayedSeconds += Time.unscaledDeltaTime;
        if (bot.QaFinished) EndBot("qa_finished");
        else if (now >= botFinishAt) EndBot("play_seconds");
    }

    /// <summary>A bot passes when its profile's workload was observed, whatever ended it.</summary>
    void EndBot(string completion)
    {
        botCompletion = completion;
        botPassed = BotWorkloadObserved();
        botReason = botPassed ? "" : bot != null && bot.QaFinished ? bot.QaResult
            : $"Bot profile {botProfile} showed no workload ({completion}).";
        Finish(botPassed, botReason);
    }

    /// <summary>The final checks give the expected NPCs up to NpcWaitSeconds to be tracked.</summary>
    bool NpcWaitOver(float now)
    {
        if (expectedNpcs <= 0 || NetEntityUpdateHandler.NpcCount >= expectedNpcs) return true;
        if (npcWaitStarted < 0f) npcWaitStarted = now;
        return now - npcWaitStarted >= NpcWaitSeconds;
    }

    /// <summary>Counts warnings and errors from every thread; the first error is the failure text.</summary>
    void CountLog(string condition, string stackTrace, LogType type)
    {
        if (type == LogType.Log) return;
        lock (logLock)
        {
            if (type == LogType.Warning) warnings++;
            else if (errors++ == 0) firstError = condition;
        }
    }

    void ObserveTracedNpcs(string kind, string id, double localSeconds, double sourceSeconds, Vector3 world)
    {
        if (!id.StartsWith(tracedNpc, StringComparison.Ordinal)) return;
        if (npcPoseSamples.Count >= MaxNpcTraceSamples) { npcTraceTruncated = true; return; }
        npcPoseSamples.Add(new NpcPoseSample { kind = kind, id = id, localMonotonicSeconds = localSeconds,
            sourceSeconds = sourceSeconds, x = world.x, y = world.y, z = world.z });
    }

    /// <summary>
    /// Writes npc-trace.json beside the report (without one, to the persistent data path). False with
    /// the problem when a requested trace saw no sample or could not be written; true without -autoTraceNpc.
    /// </summary>
    bool WriteNpcTrace(out string failure)
    {
        failure = null;
        if (tracedNpc == null) return true;
        if (npcPoseSamples.Count == 0)
        {
            failure = "NPC trace " + tracedNpc + " recorded no sample.";
            return false;
        }
        var trace = new NpcPoseTrace
        {
            npc = tracedNpc,
            recordedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            recordedLocalMonotonicSeconds = (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency,
            truncated = npcTraceTruncated,
            samples = npcPoseSamples.ToArray()
        };
        string directory = string.IsNullOrEmpty(reportPath) ? Application.persistentDataPath : Path.GetDirectoryName(Path.GetFullPath(reportPath));
        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "npc-trace.json"), JsonUtility.ToJson(trace));
        }
        catch (IOException error)
        {
            failure = "NPC trace not written: " + error.Message;
            return false;
        }
        Debug.Log(Tag + $"npc_trace npc={tracedNpc};samples={npcPoseSamples.Count};truncated={npcTraceTruncated}");
        return true;
    }

    /// <summary>The robot while it has no verdict; with none, the movement overrides pass the input through.</summary>
    static ClientTestAutomation Steering => instance != null && !instance.finished ? instance : null;

    /// <summary>Forward intent: the bot's, the live-state seek's, or a full step during the movement test.</summary>
    public static float OverrideForward(float value)
    {
        var robot = Steering;
        if (robot == null) return value;
        if (robot.bot != null) return robot.bot.Forward;
        if (robot.liveSeeking) return robot.liveSeekForward;
        return robot.moveStart.HasValue && !robot.moveFinished ? 1f : value;
    }

    public static float OverrideRight(float value)
    {
        var robot = Steering;
        return robot == null ? value : robot.bot != null ? robot.bot.Right : robot.liveSeeking ? 0f : value;
    }

    /// <summary>The camera turns the movement: the bot's look, or the live-state seek's heading.</summary>
    public static Quaternion OverrideCameraRotation(Quaternion value)
    {
        var robot = Steering;
        return robot == null ? value : robot.bot?.LookRotation ?? (robot.liveSeeking ? robot.liveSeekRotation : value);
    }

    /// <summary>One jump per request (@jump, -autoJump).</summary>
    public static bool ConsumeJump()
    {
        if (!jumpRequested) return false;
        jumpRequested = false;
        return true;
    }

    /// <summary>Held climb while an "@moderation ascend" runs.</summary>
    public static bool FlightAscentRequested => Steering != null && Time.realtimeSinceStartup < instance.moderationAscentUntil;

    /// <summary>The bot count, the first word of -autoBots ("30 stone 4" asks for 30); 0 without it.</summary>
    int ExpectedBots => int.TryParse(autoBots?.Split(' ')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) ? count : 0;

    float FramePercentile(float percentile) => FramePercentile(playFrameMs, percentile);

    /// <summary>Nearest rank over a sorted copy, as FrameCapture ranks; 0 without samples.</summary>
    static float FramePercentile(List<float> values, float percentile)
    {
        if (values.Count == 0) return 0f;
        var sorted = new List<float>(values);
        sorted.Sort();
        // Through decimal, 0.99f is 0.99 and not 0.99000001, which would round 200 samples up a rank.
        int rank = (int)Math.Ceiling((double)(decimal)percentile * sorted.Count);
        return sorted[Math.Max(0, Math.Min(sorted.Count - 1, rank - 1))];
    }

    /// <summary>The steps answered by a Business Central booking, which takes longer than a game reply.</summary>
    static bool IsBusinessCentralStep(Step step) => step == Step.HarvestBooked || step == Step.FruitBooked;

    /// <summary>The characters of a reply key: a-z, 0-9 and '_'.</summary>
    static bool IsReplyKeyCharacter(char c) => c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_';

    static float Seconds(string[] args, string name, float fallback) =>
        float.TryParse(RuntimePaths.Option(args, name), NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) ? seconds : fallback;

    static bool Flag(string[] args, string name) => RuntimePaths.Option(args, name) == "true";
}
