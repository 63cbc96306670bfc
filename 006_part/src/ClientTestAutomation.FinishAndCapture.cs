/*
 * Ends an automated client test run and records what was measured. Finish checks for pending
 * confirmation and trace failures, which can downgrade a passing verdict. It then gathers input,
 * terrain, sky, camera, bot, NPC and GOAP readings into a Report, writes it as indented JSON, and
 * requests exit with code 0 on pass or 1 on failure. OnHarvestReply turns server harvest replies
 * into progress, a retry with another species, or failure. Small predicates match crafted objects
 * and chests either by id or by world position within 0.2 units. FrameCapture totals per-frame
 * profiler counters, pointer statistics and CPU/GPU frame timings, and computes nearest-rank
 * percentiles over the stored timings.
 */
using forever.Goap.Protocol;
using forever.LiveState;
using forever.Networking.Assets;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.RuntimeSupport;
using forever.Terrain;
using forever.Terrain.Unity;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;

public sealed partial class ClientTestAutomation : MonoBehaviour
{
    private float initialAuthoritativeStateWaitStarted = -1f;
    private readonly object commandReplyGate = new();
    /// <summary>
    /// Filled from other threads, hence the concurrent queue; automationReplies is the plain list
    /// whose contents Finish copies into the report.
    /// </summary>
    private readonly ConcurrentQueue<AutomationReply> receivedAutomationReplies = new();
    private readonly List<AutomationReply> automationReplies = new();
    private string lastAutomationChat = "";
    private readonly BuildableAssetsAssembler automationBuildables = new();
    private readonly StateSyncCursor automationCursor = new();
    private readonly object automationSyncGate = new();
    private readonly Dictionary<string, int> liveBuildingCosts = new();
    private readonly Dictionary<string, int> liveBuildBefore = new();
    private readonly Queue<PlayerCraftItem> liveIngredients = new();
    private readonly Dictionary<string, int> liveCraftBefore = new();
    /// <summary>
    /// Compared ordinally; OnHarvestReply stops adding to it once it holds MaxUnharvestableSpecies
    /// entries.
    /// </summary>
    private readonly HashSet<string> unharvestableSpecies = new(StringComparer.Ordinal);
    private readonly List<NpcPoseSample> npcPoseSamples = new();
    /// <summary>
    /// Stays negative until set; Finish reports PlayEntered only when the value is zero or above.
    /// </summary>
    private float playEnteredAt = -1f;
    private readonly NpcUpdateRateWindow npcRate = new();
    private float landingDeadline = -1f;
    /// <summary>
    /// Player names here compare without regard to case, unlike the ordinal species set above.
    /// </summary>
    private readonly HashSet<string> moderationSeenPlayers = new(StringComparer.OrdinalIgnoreCase);
    private readonly object logLock = new();
    private float observerStageAt = -1f;
    private float retryPlaceAt = -1f;
    private readonly Queue<Guid> staleSites = new();
    private string playerSiteReply = "";
    private float npcWaitStarted = -1f;
    private float stepStartedAt = -1f;
    private int fruitDrops = 1;
    private readonly List<VegetationInstance> rejectedFruit = new();
    private string craftFixtureWorksite = "WoodWorkbench";
    private readonly HashSet<Guid> craftFixtureKnownSites = new();
    private float craftWaitStarted = -1f;
    private float equipmentWaitStarted = -1f;
    private readonly List<string> interactionResults = new();
    private readonly ConcurrentQueue<NetworkPacket> observedPackets = new();
    private float spawnSeenAt = -1f;
    private string spawnRotationNote = "";
    private float botFinishAt = -1f;
    private string botCompletion = "";
    private int sessionLeaveTeardowns = -1;
    private float sessionVerifiedAt = -1f;
    private string password = "";
    /// <summary>
    /// Both lists reserve room for 8192 frame times up front, so recording does not reallocate
    /// until that many entries are added.
    /// </summary>
    private readonly List<float> playFrameMs = new(8192);
    private readonly List<float> probeFrameMs = new(8192);
    private readonly Dictionary<CharacterPosture, int> motionFrames = new();

    /// <summary>
    /// The input parameter is optional; when it is null, the method looks up an InputClient in the
    /// scene after the verdict is settled.
    /// </summary>
    private void Finish(bool passed, string reason, InputClient input = null)
    {
        // The finished flag set below makes every call after the first a no-op, so only the first
        // verdict is reported and exit is requested only once.
        if (finished) return;
        // Pending replies are drained before the checks, so replies that arrived just before the
        // end are part of the verdict and of CommandReplies.
        DrainAutomationReplies();
        // Each downgrade applies only while passed is still true, so the first failure reason
        // found is the one kept, and a failing reason passed in by the caller is never replaced.
        if (passed && commandConfirmationFailure != null)
        {
            passed = false;
            reason = commandConfirmationFailure;
        }
        // A command still awaiting confirmation, a pending expected position or an expected
        // rejection that never arrived all count as failure, even if every other check passed.
        if (passed && (pendingAutomationCommand != null || expectedPosition.HasValue || expectedCommandRejection != null))
        {
            passed = false;
            reason = "Automation ended with an unconfirmed command or expectation.";
        }
        finished = true;
        // A trace write failure is always logged as a warning, but it changes the verdict only for
        // a run that would otherwise pass.
        if (!WriteNpcTrace(out var traceFailure))
        {
            Debug.LogWarning(Tag + traceFailure);
            if (passed)
            {
                passed = false;
                reason = traceFailure;
            }
        }
        if (input == null) input = FindObjectOfType<InputClient>();
        // A passing run reports an empty reason, whatever text the caller supplied.
        if (passed) reason = "";

        var hasInput = input != null;
        // hasCharacter implies hasInput; without a character the final position is Vector3.zero
        // and the position-based fields below fall back to 0 or "".
        var hasCharacter = hasInput && input.Character != null;
        // The motor's transient position is in floating-origin space; ToWorldVector3 converts it
        // to world coordinates so it can be compared across origin shifts.
        var position = hasCharacter ? FloatingOrigin.ToWorldVector3(input.Character.Motor.TransientPosition) : Vector3.zero;
        var terrainView = MapManager.ProceduralView;
        var hasTerrainView = terrainView != null;
        var sky = MapManager.Sky;
        var hasSky = sky != null;
        // Fog counts as on only when a sky exists and reports horizon fog; FogStart and FogEnd are
        // then read, otherwise both are 0.
        var fog = hasSky && sky.HorizonFog;
        var hud = FindObjectOfType<WorldHud>();
        var mainCamera = Camera.main;
        var worldMap = WorldMapOpen;
        var colliders = TerrainColliders;

        // Each field guards its source, so missing objects give 0, "", false, or -1 for
        // LastServerTick and SkyLightLevel, and the JSON always has every field. BotWorkloadStatus
        // is "observed", "" with no bot profile, or "not_reached". FramePercentile(1f) serves as
        // the maximum frame time.
        var report = new Report
        {
            CommandReplies = automationReplies.ToArray(),
            Passed = passed,
            Reason = reason,
            Player = playerName,
            PlayEntered = playEnteredAt >= 0f,
            LiveStateStage = LiveStageName,
            LiveStateCompleted = liveInteractionsDone,
            BotProfile = botProfile ?? "",
            BotPlaySeconds = botPlayedSeconds,
            BotCompletion = botCompletion,
            BotDistanceMoved = bot?.DistanceMoved ?? 0f,
            BotHarvested = bot?.Harvested ?? 0,
            BotSitesPlaced = bot?.SitesPlaced ?? 0,
            BotDeliveries = bot?.Deliveries ?? 0,
            BotCrafted = bot?.Crafted ?? 0,
            BotTrades = bot?.Trades ?? 0,
            BotChatsSent = bot?.ChatsSent ?? 0,
            BotObservations = bot?.Observations ?? 0,
            BotRepliesReceived = bot?.RepliesReceived ?? 0,
            BotGoalsBuilt = bot?.GoalsBuilt ?? 0,
            BotInventoryReplies = bot?.InventoryReplies ?? 0,
            BotWorkloadStatus = BotWorkloadObserved() ? "observed" : botProfile == null ? "" : "not_reached",
            BotQaResult = bot?.QaResult ?? "",
            BotQaSteps = bot != null ? bot.QaStepLog.ToArray() : new string[0],
            MovedDistance = movedDistance,
            Errors = errors,
            Warnings = warnings,
            FirstError = firstError ?? "",
            StatesReceived = hasInput ? input.StatesReceived : 0,
            Corrections = hasInput ? input.Corrections : 0,
            Snaps = hasInput ? input.Snaps : 0,
            Teleports = hasInput ? input.Teleports : 0,
            MovingFrames = hasInput ? input.MovingFrames : 0,
            RenderStallFrames = hasInput ? input.RenderStallFrames : 0,
            MaxRenderStepRatio = hasInput ? input.MaxRenderStepRatio : 0f,
            VerticalResidualRms = hasInput ? input.VerticalResidualRms : 0f,
            MaxVerticalResidual = hasInput ? input.MaxVerticalResidual : 0f,
            RenderStepRatioStdDev = hasInput ? input.RenderStepRatioStdDev : 0f,
            FrameMsP50 = FramePercentile(0.5f),
            FrameMsP99 = FramePercentile(0.99f),
            FrameMsMax = FramePercentile(1f),
            LastServerTick = hasInput ? input.LastServerTick : -1,
            FinalPosition = position,
            MaxSpawnRotationStep = maxSpawnRotationStep,
            MaxSpawnUpDeviation = maxSpawnUpDeviation,
            Interactions = interactionResults.ToArray(),
            ChunksReceived = chunksReceived,
            ChunkUnloadPackets = chunkUnloads,
            ChunksLoaded = MapManager.ChunkCount,
            NpcProxies = NetEntityUpdateHandler.NpcCount,
            RemotePlayers = NetEntityUpdateHandler.RemotePlayerCount,
            Hud = hud != null ? hud.Text : "",
            NpcUpdatePackets = Volatile.Read(ref npcUpdates),
            ServerPerfSamples = ServerPerfPanel.SamplesReceived,
            KpiReportsSent = ClientPerfMonitor.KpiSent,
            ClientVersion = ClientVersionInfo.ClientVersion,
            NetcodeVersion = ClientVersionInfo.NetcodeVersion,
            UpdateState = ClientUpdateCheck.State.ToString(),
            ServerRejected = ClientUpdateCheck.ServerRejected,
            NpcUpdatesPerSecond = NpcUpdatesPerSecond,
            NpcRateSeconds = (float)npcRate.Seconds,
            NpcRatePackets = npcRate.Packets,
            NpcMaxFrameStep = NetEntityUpdateHandler.MaxFrameStep,
            NpcMaxSnapshotStep = NetEntityUpdateHandler.MaxSnapshotStep,
            NpcSourceTimedSnapshots = NetEntityUpdateHandler.SourceTimedSnapshots,
            NpcLegacyTimedSnapshots = NetEntityUpdateHandler.LegacyTimedSnapshots,
            NpcMaxQueueAgeMs = NetEntityUpdateHandler.MaxQueueAgeMs,
            Terrain = MapManager.WorldParameters != null ? MapManager.WorldParameters.ToString() : "",
            FinalSurfaceOffset = hasCharacter ? SurfaceOffset(position) : 0f,
            TerrainBiome = hasCharacter && MapManager.IsProcedural
                ? MapManager.Terrain.Catalog[MapManager.Terrain.Sample(FloatingOrigin.ToWorld(input.Character.Motor.TransientPosition)).Biome].Name
                : "",
            TerrainColliderChunks = colliders != null ? colliders.Chunks.LoadedCount : 0,
            TerrainCollidersBuilt = colliders != null ? colliders.Chunks.TotalBuilt : 0,
            TerrainColliderMaxIntegrationMs = colliders != null ? (float)colliders.Chunks.MaxIntegrationMs : 0f,
            TerrainGroundFallbacks = hasTerrainView ? terrainView.GroundFallbacks : 0,
            TerrainLodShown = hasTerrainView ? terrainView.Lod.ShownCount : 0,
            TerrainLodBuilt = hasTerrainView ? terrainView.Lod.Chunks.TotalBuilt : 0,
            TerrainLodMaxIntegrationMs = hasTerrainView ? (float)terrainView.Lod.Chunks.MaxIntegrationMs : 0f,
            FarClipPlane = mainCamera != null ? mainCamera.farClipPlane : 0f,
            HorizonFog = fog,
            FogStart = fog ? sky.FogStart : 0f,
            FogEnd = fog ? sky.FogEnd : 0f,
            ExploredCells = ClientExploration.ExploredCount,
            ExplorationCells = ClientExploration.CellCount,
            WorldMapTexture = worldMap != null && worldMap.HasTexture,
            WorldTime = MapManager.Clock != null ? MapManager.Clock.ToString() : "",
            LocalTimeOfDay = MapManager.Clock != null && hasCharacter
                ? MapManager.Clock.LocalTimeText(FloatingOrigin.ToWorld(input.Character.Motor.TransientPosition))
                : "",
            SkyLightLevel = hasSky ? sky.LightLevel : -1f,
            GoapSettlements = ((IReadOnlyCollection<SettlementView>)GoapClientView.Settlements).Count,
            GoapBuildings = GoapClientView.BuildingCount,
            GoapDashboard = GoapClientView.Dashboard != null,
            GoapAgents = GoapClientView.Dashboard != null ? GoapClientView.Dashboard.Agents.Count : 0,
            GoapTeleportNpc = goapNpc ?? "",
            GoapInspectResidents = inspectResidents,
            GoapInspectBuildings = inspectBuildings,
            NpcTalkReply = npcTalkReply,
            PlayerSiteReply = playerSiteReply
        };
        // The second argument asks JsonUtility for indented output; the file is written only when
        // a report path was given.
        var json = JsonUtility.ToJson(report, true);
        if (!string.IsNullOrEmpty(reportPath))
        {
            // The path is made absolute first so that a bare file name still yields a directory to
            // create; parent directories are created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath)));
            File.WriteAllText(reportPath, json);
        }
        Debug.Log(Tag + $"finished passed={passed};reason={reason};errors={errors};warnings={warnings}");
        // Exit code 0 means passed and 1 means failed; this is the only outcome signal besides the
        // log line and the optional report file.
        GameClient.RequestExit(passed ? 0 : 1);
    }

    private void OnHarvestReply(NetworkPacket packet, InputClient current)
    {
        // Only packets of type 1 carry a harvest reply; any other packet type is ignored here.
        if (packet.PacketType != 1) return;
        var reply = UnitySerializer.Deserialize<string>(packet.PacketData);
        // "ok" moves the live-state sequence on to its next step.
        if (reply == "ok")
        {
            LiveAdvance();
            return;
        }
        // The rejected species is recorded and liveStarted is cleared so the step can start again
        // with another species. Once the cap is reached, the reply falls through to the check
        // below instead.
        if (reply == "not_harvestable" && unharvestableSpecies.Count < MaxUnharvestableSpecies)
        {
            unharvestableSpecies.Add(harvestSpecies);
            Debug.Log(Tag + "harvest_species_rejected species=" + harvestSpecies);
            liveStarted = false;
            return;
        }
        // Any other non-empty reply made only of reply-key characters ends the run as failed;
        // empty replies and other text are ignored and the step keeps waiting.
        if (reply.Length > 0 && reply.All(IsReplyKeyCharacter))
            Finish(false, "Harvest rejected: " + reply, current);
    }

    private bool IsCraftedCampfire(WorldEntityComponent entity)
    {
        // Matches only when both the id and the asset key agree, so another entity that reuses the
        // id under a different asset is not taken for the campfire.
        return entity.Id == craftedId && entity.AssetKey == "designer_campfire";
    }

    private bool IsCampfireAtCraftedPoint(WorldEntityComponent entity)
    {
        // Position match for when the id is not yet known: a campfire within 0.2 world units of
        // the recorded crafting point. With no recorded point it is always false.
        return craftedPoint.HasValue && entity.AssetKey == "designer_campfire" &&
            Vector3.Distance(FloatingOrigin.ToWorldVector3(entity.transform.position), craftedPoint.Value) < 0.2f;
    }

    private bool IsCraftedEntity(WorldEntityComponent entity)
    {
        return entity.Id == craftedId;
    }

    private bool IsAtEquipmentChestPoint(WorldEntityComponent entity)
    {
        // Same 0.2-unit world-space test around the chest point, with no asset check, so any
        // entity standing there matches.
        return equipmentChestPoint.HasValue &&
            Vector3.Distance(FloatingOrigin.ToWorldVector3(entity.transform.position), equipmentChestPoint.Value) < 0.2f;
    }

    private bool IsEquipmentChest(WorldEntityComponent entity)
    {
        return entity.Id == equipmentChestId;
    }

    private bool IsStorageAtEquipmentChestPoint(WorldEntityComponent entity)
    {
        // Narrows the position test to storage entities, so decorations or players near the chest
        // point are not matched.
        return entity.IsStorage && equipmentChestPoint.HasValue &&
            Vector3.Distance(FloatingOrigin.ToWorldVector3(entity.transform.position), equipmentChestPoint.Value) < 0.2f;
    }

    private bool IsEquipmentChestEntity(WorldEntityComponent entity)
    {
        return entity.Id == equipmentChestId;
    }

    private bool IsFruitNotRejected(VegetationInstance candidate)
    {
        // A candidate is excluded only when both its Index and its Position match a rejected
        // entry; the same index at another position stays eligible.
        return !rejectedFruit.Exists(rejected => rejected.Index == candidate.Index && rejected.Position.Equals(candidate.Position));
    }

    /// <summary>
    /// Serializable with public fields so JsonUtility writes each reply into the report's
    /// CommandReplies array.
    /// </summary>
    [Serializable]
    private sealed class AutomationReply
    {
        public int CommandId;
        public string Command;
        public string ReplyKey;
        public string Timestamp;
        public string Text;
        public bool SystemReply;
        public bool Correlated;
        public bool Rejected;
        public bool ExpectedRejection;
    }

    /// <summary>
    /// Deadline, TeleportsBefore and Target hold what is needed to judge the command later: a time
    /// limit, a teleport count for comparison, and an optional destination.
    /// </summary>
    private sealed class PendingAutomationCommand
    {
        public string Command;
        public string ExpectedRejection;
        public int Id;
        public int TeleportsBefore;
        public float Deadline;
        public bool ReplyAccepted;
        public bool VerifyTeleport;
        public Vector3? Target;
    }

    private sealed partial class FrameCapture : IDisposable
    {
        /// <summary>
        /// Upper limit on stored per-frame timings for each stream; beyond it, frames are still
        /// counted and summed but left out of the percentiles.
        /// </summary>
        private const int TimingDistributionCapacity = 20000;
        private readonly string directory;
        private readonly string rawPath;
        private readonly ProceduralTerrainView terrainView;
        private readonly object vegetationAtStart;
        private readonly object cameraAtStart;
        private readonly int firstFrame;
        private int frames;
        private int cpuTimingSamples;
        private int cpuRenderTimingSamples;
        private int gpuTimingSamples;
        private int invalidCpuTimingSamples;
        private int invalidCpuRenderTimingSamples;
        private int invalidGpuTimingSamples;
        private ulong lastTiming;
        private double cpuMainMs;
        private double cpuRenderMs;
        private double gpuMs;
        private long pointerDrags;
        private long pointerDragsDropped;
        private long pointerDragLeaks;
        private double pointerCycleMs;
        private double pointerDispatchMs;
        private bool profileStopped;
        private readonly bool profile;
        private readonly bool savedEnabled;
        private readonly bool savedBinary;
        private readonly string savedLog;
        /// <summary>
        /// These arrays run parallel to Counters: index i of each one belongs to Counters[i].
        /// </summary>
        private readonly ProfilerRecorder[] recorders = new ProfilerRecorder[Counters.Length];
        private readonly double[] totals = new double[Counters.Length];
        private readonly double[] maxima = new double[Counters.Length];
        private readonly int[] samples = new int[Counters.Length];
        private readonly long[] occurrences = new long[Counters.Length];
        /// <summary>
        /// Running totals of FrameTrace.Last entries 0 to 14, added once per recorded frame.
        /// </summary>
        private readonly double[] sections = new double[15];
        /// <summary>
        /// One-element buffer reused by FrameTimingManager.GetLatestTimings, so sampling makes no
        /// new allocation each frame.
        /// </summary>
        private readonly FrameTiming[] timings = new FrameTiming[1];
        private readonly DateTime startedUtc = DateTime.UtcNow;
        /// <summary>
        /// Garbage collection counts for generations 0, 1 and 2, taken when the capture starts.
        /// </summary>
        private readonly int[] collections = { GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2) };
        private readonly double[] cpuMainTimings = new double[TimingDistributionCapacity];
        private readonly double[] cpuRenderTimings = new double[TimingDistributionCapacity];
        private readonly double[] gpuTimings = new double[TimingDistributionCapacity];

        /// <summary>
        /// The directory is made absolute before use. The vegetation and camera snapshots and the
        /// output directory are prepared before recording starts.
        /// </summary>
        public FrameCapture(string directory, int firstFrame, bool profile)
        {
            this.directory = Path.GetFullPath(directory);
            this.firstFrame = firstFrame;
            this.profile = profile;
            terrainView = UnityEngine.Object.FindObjectOfType<ProceduralTerrainView>();
            vegetationAtStart = CaptureVegetationWork();
            cameraAtStart = CaptureCamera();
            Directory.CreateDirectory(this.directory);
            for (int i = 0; i < Counters.Length; i++)
            {
                // Item2 is passed as the category and Item1 as the stat name. With capacity 1 and
                // per-frame summing, each recorder's last value is that counter's total for the
                // frame.
                recorders[i] = ProfilerRecorder.StartNew(Counters[i].Item2, Counters[i].Item1, 1,
                    ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame);
            }
            // When profiling, the previous Profiler settings are kept. Profiling is switched off
            // before the log file changes, then turned back on with binary logging, so raw data
            // goes to frame-{firstFrame}.raw in the capture directory.
            if (profile)
            {
                savedEnabled = Profiler.enabled;
                savedBinary = Profiler.enableBinaryLog;
                savedLog = Profiler.logFile;
                rawPath = Path.Combine(this.directory, $"frame-{firstFrame}.raw");
                Profiler.enabled = false;
                Profiler.logFile = rawPath;
                Profiler.enableBinaryLog = true;
                Profiler.enabled = true;
            }
        }

        /// <summary>
        /// Meant to be called once per captured frame; frames counts the calls, whether or not new
        /// GPU/CPU timing data arrived.
        /// </summary>
        public void Record()
        {
            frames++;
            for (int i = 0; i < recorders.Length; i++)
            {
                var recorder = recorders[i];
                // Recorders that are invalid or have no data are skipped. samples[i] counts frames
                // that had data, and occurrences sums how many times the counter fired within
                // those frames.
                if (!recorder.Valid || recorder.Count == 0) continue;
                samples[i]++;
                occurrences[i] += recorder.GetSample(0).Count;
                double value = recorder.LastValue;
                totals[i] += value;
                maxima[i] = Math.Max(maxima[i], value);
            }
            for (int i = 0; i < sections.Length; i++)
            {
                sections[i] += FrameTrace.Last[i];
            }
            // Reads pointer statistics for the previous frame, frameCount - 1, not the one in
            // progress.
            var pointer = ClientPointerEventGate.ForFrame(Time.frameCount - 1);
            pointerDrags += pointer.Drags;
            pointerDragsDropped += pointer.Dropped;
            pointerDragLeaks += pointer.Leaks;
            pointerCycleMs += pointer.CycleMs;
            pointerDispatchMs += pointer.DispatchMs;
            FrameTimingManager.CaptureFrameTimings();
            // A zero return means no timing is available yet; the counter and pointer totals above
            // are still kept for this frame.
            if (FrameTimingManager.GetLatestTimings(1u, timings) == 0u) return;
            var timing = timings[0];
            // An unchanged frameStartTimestamp means the same timing came back again, so it is
            // skipped to avoid counting one frame twice.
            if (timing.frameStartTimestamp == lastTiming) return;
            lastTiming = timing.frameStartTimestamp;
            var uptimeMs = Time.realtimeSinceStartupAsDouble * 1000d;
            // A valid value is always added to the sum and the count, but stored only while there
            // is room; a zero value is treated as unreported, not invalid.
            if (ValidTiming(timing.cpuMainThreadFrameTime, uptimeMs))
            {
                if (cpuTimingSamples < cpuMainTimings.Length) cpuMainTimings[cpuTimingSamples] = timing.cpuMainThreadFrameTime;
                cpuTimingSamples++;
                cpuMainMs += timing.cpuMainThreadFrameTime;
            }
            else if (timing.cpuMainThreadFrameTime != 0d)
            {
                invalidCpuTimingSamples++;
            }
            if (ValidTiming(timing.cpuRenderThreadFrameTime, uptimeMs))
            {
                if (cpuRenderTimingSamples < cpuRenderTimings.Length) cpuRenderTimings[cpuRenderTimingSamples] = timing.cpuRenderThreadFrameTime;
                cpuRenderTimingSamples++;
                cpuRenderMs += timing.cpuRenderThreadFrameTime;
            }
            else if (timing.cpuRenderThreadFrameTime != 0d)
            {
                invalidCpuRenderTimingSamples++;
            }
            if (ValidTiming(timing.gpuFrameTime, uptimeMs))
            {
                if (gpuTimingSamples < gpuTimings.Length) gpuTimings[gpuTimingSamples] = timing.gpuFrameTime;
                gpuTimingSamples++;
                gpuMs += timing.gpuFrameTime;
            }
            else if (timing.gpuFrameTime != 0d)
            {
                invalidGpuTimingSamples++;
            }
        }

        /// <summary>
        /// Accepts only positive, finite values no longer than the process uptime. For example,
        /// after 60000 ms of uptime a reported 90000 ms frame is rejected. NaN fails the first
        /// comparison, so it is rejected too.
        /// </summary>
        private static bool ValidTiming(double milliseconds, double uptimeMs)
        {
            return milliseconds > 0d && !double.IsInfinity(milliseconds) && milliseconds <= uptimeMs;
        }

        /// <summary>
        /// Sorts the first count entries of the array in place, which destroys their recording
        /// order. With 25000 total samples and 20000 stored, it reports samples 20000 and
        /// omittedSamples 5000. With no samples, every percentile and the maximum are null.
        /// </summary>
        private static object TimingDistribution(double[] values, int totalSamples)
        {
            var count = Math.Min(totalSamples, values.Length);
            double? p50 = null;
            double? p95 = null;
            double? p99 = null;
            double? maximum = null;
            if (count > 0)
            {
                Array.Sort(values, 0, count);
                p50 = values[PercentileIndex(count, 0.5)];
                p95 = values[PercentileIndex(count, 0.95)];
                p99 = values[PercentileIndex(count, 0.99)];
                maximum = values[count - 1];
            }
            return new
            {
                samples = count,
                totalSamples,
                omittedSamples = Math.Max(0, totalSamples - count),
                p50Ms = p50,
                p95Ms = p95,
                p99Ms = p99,
                maximumMs = maximum
            };
        }

        /// <summary>
        /// Nearest-rank index, ceil(p × count) − 1, clamped to the array. With count 10, p 0.5
        /// gives index 4 and p 0.99 gives ceil(9.9) − 1 = 9, the largest value. With count 1 every
        /// percentile gives index 0.
        /// </summary>
        private static int PercentileIndex(int count, double percentile)
        {
            return Math.Max(0, Math.Min(count - 1, (int)Math.Ceiling(percentile * count) - 1));
        }
    }
}
