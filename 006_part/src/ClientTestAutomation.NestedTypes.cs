/*
 * Summarises a timed frame capture into a JSON file and declares the data shapes and stage enums
 * that the automation class uses. Write and Dispose both call StopProfiling, which acts only on
 * its first call, so the profiler is turned off once and its saved settings are restored once. The
 * per-counter arrays samples, occurrences, totals and maxima are read by the same index as the
 * Counters table, and Write pairs them when it builds each counter entry. Report, NpcPoseTrace and
 * NpcPoseSample are plain serializable containers, and the three enums name ordered stages and
 * outcomes.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;
using forever.Terrain.Unity;

public sealed partial class ClientTestAutomation : MonoBehaviour {
    private sealed partial class FrameCapture : IDisposable {
        /// <summary>
        /// Write reads samples, occurrences, totals and maxima at the position of each entry, so
        /// those arrays must follow this order and be at least as long. The unit string is copied
        /// into the report so that readers can tell nanoseconds, bytes and counts apart.
        /// </summary>
        private static readonly (string Name, Unity.Profiling.ProfilerCategory Category, string Unit)[] Counters =
            new[] { ("Main Thread", Unity.Profiling.ProfilerCategory.Internal, "ns"),
                    ("Render Thread", Unity.Profiling.ProfilerCategory.Internal, "ns"),
                    ("Update.ScriptRunBehaviourUpdate", Unity.Profiling.ProfilerCategory.Internal, "ns"),
                    ("PreLateUpdate.ScriptRunBehaviourLateUpdate", Unity.Profiling.ProfilerCategory.Internal, "ns"),
                    ("FixedUpdate.ScriptRunBehaviourFixedUpdate", Unity.Profiling.ProfilerCategory.Internal, "ns"),
                    ("Camera.Render", Unity.Profiling.ProfilerCategory.Render, "ns"),
                    ("GC Allocated In Frame", Unity.Profiling.ProfilerCategory.Memory, "bytes"),
                    ("GC.Collect", Unity.Profiling.ProfilerCategory.Scripts, "ns"),
                    ("Draw Calls Count", Unity.Profiling.ProfilerCategory.Render, "count"),
                    ("SetPass Calls Count", Unity.Profiling.ProfilerCategory.Render, "count"),
                    ("Physics.Raycast", Unity.Profiling.ProfilerCategory.Physics, "ns"),
                    ("Physics.SphereCast", Unity.Profiling.ProfilerCategory.Physics, "ns") };

        /// <summary>
        /// Profiling stops before the label is checked, so an invalid label still leaves the
        /// profiler off with its settings restored. It then throws before anything is written.
        /// </summary>
        public void Write(string label) {
            StopProfiling();
            // The label becomes the file name inside directory. A label such as "run/1" is
            // rejected because '/' is an invalid file-name character, and "." or ".." would name a
            // directory rather than a file.
            if (string.IsNullOrEmpty(label) || label.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || label == "." || label == "..") {
                throw new ArgumentException("Invalid frame capture label.", nameof(label));
            }
            var allocation = new object[Counters.Length];
            for (int i = 0; i < allocation.Length; i++) {
                // The mean is totals divided by samples. For example, 3,000,000 ns over 3 samples
                // gives 1,000,000 ns. With zero samples the mean and maximum are null rather than
                // the result of a division by zero, and availableSamples still shows the 0.
                allocation[i] = new {
                    name = Counters[i].Name,
                    unit = Counters[i].Unit,
                    availableSamples = samples[i],
                    occurrences = occurrences[i],
                    mean = samples[i] <= 0 ? (double?)null : totals[i] / samples[i],
                    maximum = samples[i] <= 0 ? (double?)null : maxima[i]
                };
            }
            // The anonymous property names become the JSON keys, so renaming a member changes the
            // file format that formatVersion 2 describes. Values such as endedUtc, lastFrame, the
            // UI flags and the end snapshots are read at write time, while their *AtStart
            // counterparts were kept when the capture began.
            var report = new {
                formatVersion = 2,
                label,
                version = Application.version,
                startedUtc,
                endedUtc = DateTime.UtcNow,
                firstFrame,
                lastFrame = Time.frameCount,
                frames,
                rawPath,
                width = Screen.width,
                height = Screen.height,
                quality = QualitySettings.names[QualitySettings.GetQualityLevel()],
                vSyncCount = QualitySettings.vSyncCount,
                targetFrameRate = Application.targetFrameRate,
                gpu = SystemInfo.graphicsDeviceName,
                graphicsApi = SystemInfo.graphicsDeviceType.ToString(),
                npcProxies = NetEntityUpdateHandler.NpcCount,
                cursor = Cursor.lockState.ToString(),
                keyboardModal = ClientInputFocus.HasKeyboardModal,
                contextOpen = ObjectInteractionMenu.IsOpen,
                cameraPanelOpen = CameraSettingsPanel.IsOpen,
                inventoryOpen = UnityUI.ShowInventory,
                vegetationAtStart,
                vegetationAtEnd = CaptureVegetationWork(),
                cameraAtStart,
                cameraAtEnd = CaptureCamera(),
                pointerDrags,
                pointerDragsDropped,
                pointerDragLeaks,
                pointerCycleMs,
                pointerDispatchMs,
                counters = allocation,
                sectionNames = FrameTrace.Names,
                sectionTotalMs = sections,
                gcCollections = new[] {
                    GC.CollectionCount(0) - collections[0],
                    GC.CollectionCount(1) - collections[1],
                    GC.CollectionCount(2) - collections[2]
                },
                cpuTimingSamples,
                cpuMainMeanMs = cpuTimingSamples <= 0 ? (double?)null : cpuMainMs / cpuTimingSamples,
                cpuMainTiming = TimingDistribution(cpuMainTimings, cpuTimingSamples),
                cpuRenderTimingSamples,
                cpuRenderMeanMs = cpuRenderTimingSamples <= 0 ? (double?)null : cpuRenderMs / cpuRenderTimingSamples,
                cpuRenderTiming = TimingDistribution(cpuRenderTimings, cpuRenderTimingSamples),
                invalidCpuTimingSamples,
                invalidCpuRenderTimingSamples,
                invalidGpuTimingSamples,
                gpuTimingSamples,
                gpuMeanMs = gpuTimingSamples <= 0 ? (double?)null : gpuMs / gpuTimingSamples,
                gpuTiming = TimingDistribution(gpuTimings, gpuTimingSamples)
            };
            // The file is named after the label, so writing the same label again replaces the
            // earlier file.
            File.WriteAllText(Path.Combine(directory, label + ".json"),
                JsonConvert.SerializeObject(report, Formatting.Indented));
        }

        /// <summary>
        /// Recorders are disposed first, then profiling is stopped. Calling this after Write does
        /// not restore the profiler settings a second time, because profileStopped is already set.
        /// </summary>
        public void Dispose() {
            foreach (var recorder in recorders) {
                recorder.Dispose();
            }
            StopProfiling();
        }

        /// <summary>
        /// Returns null when there is no terrain view or it has no vegetation view. Otherwise it
        /// gives the renderer's queue sizes and copies of its work and submission counters at this
        /// moment.
        /// </summary>
        private object CaptureVegetationWork() {
            var renderer = terrainView != null ? terrainView.VegetationView : null;
            return renderer is null ? null : new {
                renderer.ActiveJobs,
                renderer.PendingCount,
                renderer.PendingUploads,
                work = renderer.CaptureWorkCounters(),
                renderer.SubmissionMode,
                submission = renderer.CaptureSubmissionCounters()
            };
        }

        /// <summary>
        /// Returns null when there is no main camera. The rotation is written as the four
        /// quaternion components in x, y, z, w order, not as Euler angles.
        /// </summary>
        private static object CaptureCamera() {
            var camera = Camera.main;
            if (camera == null) {
                return null;
            }
            var position = camera.transform.position;
            var rotation = camera.transform.rotation;
            return new {
                position = new float[] { position.x, position.y, position.z },
                rotation = new float[] { rotation.x, rotation.y, rotation.z, rotation.w },
                fieldOfView = camera.fieldOfView,
                nearClipPlane = camera.nearClipPlane,
                farClipPlane = camera.farClipPlane
            };
        }

        /// <summary>
        /// Does nothing when profiling was not requested or has already been undone. The profiler
        /// is switched off before the binary-log flag and log file are put back, so they change
        /// while it is not running, and it ends enabled only if savedEnabled was true.
        /// </summary>
        private void StopProfiling() {
            if (!profile || profileStopped) {
                return;
            }
            profileStopped = true;
            Profiler.enabled = false;
            Profiler.enableBinaryLog = savedBinary;
            Profiler.logFile = savedLog;
            Profiler.enabled = savedEnabled;
        }
    }

    /// <summary>
    /// Holds the outcome of an automation run: a pass flag with its reason, bot workload counts,
    /// movement and network statistics, frame-time percentiles, and terrain, time-of-day, GOAP and
    /// map checks. It is kept as public fields on a serializable type so the whole set can be
    /// written as one record.
    /// </summary>
    [Serializable]
    private struct Report {
        public bool Passed;
        public string LiveStateStage;
        public bool LiveStateCompleted;
        public string BotProfile;
        public string BotWorkloadStatus;
        public string BotQaResult;
        public string[] BotQaSteps;
        public string BotCompletion;
        public float BotPlaySeconds;
        public float BotDistanceMoved;
        public int BotHarvested;
        public int BotSitesPlaced;
        public int BotDeliveries;
        public int BotCrafted;
        public int BotTrades;
        public int BotChatsSent;
        public int BotObservations;
        public int BotRepliesReceived;
        public int BotGoalsBuilt;
        public int BotInventoryReplies;
        public AutomationReply[] CommandReplies;
        public string Reason;
        public string Player;
        public bool PlayEntered;
        public float MovedDistance;
        public int Errors, Warnings;
        public string FirstError;
        public int StatesReceived, Corrections, Snaps, Teleports;
        public int MovingFrames, RenderStallFrames;
        public float MaxRenderStepRatio, VerticalResidualRms, MaxVerticalResidual, RenderStepRatioStdDev;
        public float FrameMsP50, FrameMsP99, FrameMsMax;
        public int LastServerTick;
        public Vector3 FinalPosition;
        public float MaxSpawnRotationStep;
        public float MaxSpawnUpDeviation;
        public string[] Interactions;
        public int ChunksReceived;
        public int ChunkUnloadPackets;
        public int ChunksLoaded;
        public int NpcProxies;
        public int RemotePlayers;
        public string Hud;
        public int NpcUpdatePackets;
        public float NpcUpdatesPerSecond;
        public float NpcRateSeconds;
        public int NpcRatePackets;
        public float NpcMaxFrameStep;
        public float NpcMaxSnapshotStep;
        public int NpcSourceTimedSnapshots;
        public int NpcLegacyTimedSnapshots;
        public double NpcMaxQueueAgeMs;
        public string Terrain;
        public float FinalSurfaceOffset;
        public string TerrainBiome;
        public int ServerPerfSamples;
        public string ClientVersion;
        public int NetcodeVersion;
        public string UpdateState;
        public bool ServerRejected;
        public int KpiReportsSent;
        public string WorldTime, LocalTimeOfDay;
        public float SkyLightLevel;
        public int GoapSettlements, GoapBuildings;
        public bool GoapDashboard;
        public int GoapAgents;
        public string GoapTeleportNpc;
        public int GoapInspectResidents, GoapInspectBuildings;
        public string NpcTalkReply;
        public string PlayerSiteReply;
        public int TerrainColliderChunks, TerrainCollidersBuilt;
        public float TerrainColliderMaxIntegrationMs;
        public int TerrainGroundFallbacks;
        public int TerrainLodShown, TerrainLodBuilt;
        public float TerrainLodMaxIntegrationMs, FarClipPlane;
        public bool HorizonFog;
        public float FogStart, FogEnd;
        public int ExploredCells, ExplorationCells;
        public bool WorldMapTexture;
    }

    /// <summary>
    /// The schema field starts with a fixed format identifier, so every trace carries the format
    /// name alongside the NPC name, a UTC stamp and a local monotonic time.
    /// </summary>
    [Serializable]
    private sealed class NpcPoseTrace {
        public string schema = "forever.client-npc-trace/1";
        public string npc;
        public string recordedUtc;
        public double recordedLocalMonotonicSeconds;
        public bool truncated;
        public NpcPoseSample[] samples;
    }

    [Serializable]
    private struct NpcPoseSample {
        public string kind;
        public string id;
        public double localMonotonicSeconds;
        public double sourceSeconds;
        public double x, y, z;
    }

    /// <summary>
    /// Stages are listed in declaration order with Done last, so Done marks the end of the
    /// sequence.
    /// </summary>
    private enum Step { Chat, BuildableAssets, Inventory, BuildRejected, Build, BuildVisible, DestroyRejected, Destroy,
        HarvestRejected, Harvest, HarvestBooked, AdminTime, AdminTeleport, FallGuard, AdminReturn, WaterInfo, FruitDrop,
        FruitPickup, FruitBooked, GoapView, PlayerBlueprint, PlayerDeliver, PlayerSiteRemove, GoapStatus,
        GoapTeleportCity, GoapTeleportNpc, GoapInspect, GoapTalk, AdminTeleportPlayer, Done }
    /// <summary>
    /// The observer stages pair each command sent with an await for its answer, then follow a
    /// remote player arriving, leaving and being removed, ending at Done.
    /// </summary>
    private enum ObserverStage { SendCommand, AwaitRejection, SendWaterCommand, AwaitWaterRejection, AwaitRemotePlayer,
        AwaitDeparture, AwaitVisit, AwaitRemoval, Done }
    /// <summary>
    /// The initial authority either arrives, times out, or is still being waited for.
    /// </summary>
    private enum InitialAuthorityState { Waiting, Received, TimedOut }
}
