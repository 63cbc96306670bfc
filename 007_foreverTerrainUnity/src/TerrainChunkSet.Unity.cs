/*
 * Streams terrain chunks in and out of the scene on demand, keyed by ChunkKey. Require marks a
 * chunk as wanted. Update then moves each entry from waiting to running, where Task.Run builds
 * float mesh arrays off the main thread, and then integrates the result into a Mesh and
 * GameObject. When colliders are on, it also bakes the physics mesh in a Unity job before
 * attaching a MeshCollider. Chunks not required again within UnloadDelay are unloaded. An
 * invalidation batch fences keys against Require and all of Update, and Dispose cancels pending
 * builds and unloads every entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using global::Unity.Jobs;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace forever.Terrain.Unity
{
    public sealed class TerrainChunkSet : IDisposable
    {
        /// <summary>
        /// The bake job and the MeshCollider use these same options, so the collider can reuse the
        /// mesh data baked off the main thread.
        /// </summary>
        public const MeshColliderCookingOptions CookingOptions = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.EnableMeshCleaning;
        /// <summary>
        /// Raised from MarkReady with the object BuildExtra produced; if a handler throws, the
        /// chunk is invalidated and unloaded and the exception is rethrown.
        /// </summary>
        public System.Action<ChunkKey, GameObject, object> ChunkLoaded;
        public System.Action<ChunkKey, GameObject> ChunkUnloading;
        /// <summary>
        /// Raised only for chunks that reached Ready, before ChunkUnloading and before the
        /// GameObject is destroyed.
        /// </summary>
        internal System.Action<ChunkKey> ChunkCleanup;
        /// <summary>
        /// Called inside Build, so it may run on a thread-pool thread when the build was scheduled
        /// by Update.
        /// </summary>
        public System.Func<ChunkKey, object> BuildExtra;
        readonly PlanetTerrain terrain;
        readonly Transform parent;
        readonly string namePrefix;
        readonly System.Func<ChunkKey, PatchBuildOptions> optionsFor;
        readonly Material material;
        readonly bool colliders;
        readonly int layer;
        readonly int segments;
        /// <summary>
        /// Holds one entry per key; an entry sits in at most one of waiting, running or baking at a
        /// time.
        /// </summary>
        readonly Dictionary<ChunkKey, Entry> entries=new Dictionary<ChunkKey,Entry>();
        readonly List<Entry> waiting=new List<Entry>();
        readonly List<Entry> running=new List<Entry>();
        readonly List<Entry> baking=new List<Entry>();
        /// <summary>
        /// Scratch list reused by Update, because Unload cannot remove from entries while that
        /// dictionary is being enumerated.
        /// </summary>
        readonly List<ChunkKey> removal=new List<ChunkKey>();
        readonly HashSet<ChunkKey> invalidationFence=new HashSet<ChunkKey>();
        readonly Stopwatch watch=new Stopwatch();
        readonly CancellationTokenSource cancellation=new CancellationTokenSource();
        public float UnloadDelay=3f;
        public bool DefaultVisible=true;
        /// <summary>
        /// Leaves one core for the main thread and clamps the result to 1..8; for example, 4
        /// processors give 3 jobs and 1 processor gives 1.
        /// </summary>
        public int MaxConcurrentJobs=Math.Max(1,Math.Min(8,SystemInfo.processorCount-1));
        bool disposing;
        bool disposed;
        public TerrainChunkSet(PlanetTerrain terrain,Transform parent,string namePrefix,
            Func<ChunkKey,PatchBuildOptions> optionsFor,Material material,bool colliders=false,int layer=0)
        {
            this.terrain=terrain;this.parent=parent;this.namePrefix=namePrefix;this.optionsFor=optionsFor;
            this.material=material;this.colliders=colliders;this.layer=layer;segments=terrain.Parameters.PatchSegments;
            FloatingOrigin.Shifted+=OnOriginShifted;
        }
        /// <summary>
        /// Rebuilds each position from the double-precision origin stored on the entry, so the
        /// delta argument is not needed.
        /// </summary>
        void OnOriginShifted(Vector3 delta)
        {
            foreach(var e in entries.Values) if(e.GameObject!=null) e.GameObject.transform.position=FloatingOrigin.ToLocal(e.Origin);
        }
        public int LoadedCount{get;private set;}
        public int PendingCount=>waiting.Count+running.Count+baking.Count;
        public int BakingCount=>baking.Count;// mesh baked off-thread, collider not yet attached
        public bool HasVisuals=>material!=null;
        public int TotalBuilt{get;private set;}
        public double TotalIntegrationMs{get;private set;}
        public double MaxIntegrationMs{get;private set;}
        public bool IsLoaded(ChunkKey key){return entries.TryGetValue(key,out var e)&&e.Loaded;}
public bool Contains(ChunkKey key){return entries.ContainsKey(key);}
        public bool TryGetLoaded(ChunkKey key,out GameObject chunk)
        {
            if(entries.TryGetValue(key,out var e)&&e.Loaded)chunk=e.GameObject;else chunk=null;
            return chunk!=null;
        }
        /// <summary>
        /// The entry is unloaded before the key is treated as new. Because Unload removes the key,
        /// the loop ends after one pass with entry null, and a fresh entry is queued. An existing
        /// entry only gets a new time and priority; the waiting list is re-sorted in the next
        /// Update.
        /// </summary>
        public void Require(ChunkKey key,float now,double priority=0)
        {
            EnsureUsable();
            if(invalidationFence.Contains(key))throw new InvalidOperationException("terrain_chunk_invalidation_in_progress");
            entries.TryGetValue(key,out var entry);
            while(entry!=null&&entry.Invalidated){Unload(key);entries.TryGetValue(key,out entry);}
            if(entry==null)
            {
                entry=new Entry{Key=key,Priority=priority,Visible=DefaultVisible};entries.Add(key,entry);waiting.Add(entry);
            }
            entry.LastRequired=now;entry.Priority=priority;
        }
        public void SetVisible(ChunkKey key,bool visible)
        {
            EnsureUsable();
            if(!entries.TryGetValue(key,out var e))return;
            e.Visible=visible;if(e.Renderer!=null&&e.Renderer.enabled!=visible)e.Renderer.enabled=visible;
        }
        /// <summary>
        /// Requires the chunk at double.MinValue, so it would be scheduled first. It then finishes
        /// it synchronously on the calling thread: an in-flight bake is completed, a running task
        /// is awaited, or the chunk is built inline. Integrate runs with bakeAsync false, so any
        /// collider is attached before returning. A faulted task rethrows here, and a task
        /// cancelled to null leaves the chunk unloaded.
        /// </summary>
        public bool EnsureLoadedNow(ChunkKey key,float now)
        {
            Require(key,now,double.MinValue);var e=entries[key];if(e.Loaded)return true;
            if(e.Baking)
            {
                FinishBake(e);
                return e.Loaded;
            }
            var b=e.Job!=null?e.Job.GetAwaiter().GetResult():Build(key);
            // Removing the entry from both queues stops Update from scheduling or integrating it a
            // second time.
            waiting.Remove(e);running.Remove(e);e.Job=null;Integrate(e,b,false);
            return e.Loaded;
        }
        /// <summary>
        /// The time budget only limits integration of finished build tasks. Bake completion,
        /// scheduling and unloading run every call regardless of the budget.
        /// </summary>
        public void Update(float now,double budgetMs)
        {
            EnsureNoInvalidationBatch();EnsureUsable();
            watch.Restart();
            // complete baked chunks first
            for(int i=baking.Count-1;i>=0;i--)
            {
                var e=baking[i];
                if(e.Invalidated){Unload(e.Key);continue;}
                if(e.Bake.IsCompleted){ var b0=watch.Elapsed.TotalMilliseconds;FinishBake(e); var dt=watch.Elapsed.TotalMilliseconds-b0;TotalIntegrationMs+=dt;MaxIntegrationMs=Math.Max(MaxIntegrationMs,dt);}
            }
            // The budget is checked before each integration, so a single slow integration can
            // still overrun it.
            for(int i=running.Count-1;i>=0 && watch.Elapsed.TotalMilliseconds<budgetMs;i--)
            {
                var entry=running[i];
                if(!entry.Job.IsCompleted)continue;
                running.RemoveAt(i);var job=entry.Job;entry.Job=null;
                if(job.IsFaulted)
                {
                    UnityEngine.Debug.LogError($"[Terrain] Chunk {entry.Key} failed: {job.Exception?.GetBaseException()}");
                    // A failed entry is only dropped when it still owns its key; the next Require
                    // then creates a fresh entry and retries.
                    if(entries.TryGetValue(entry.Key,out var owner)&&owner==entry)entries.Remove(entry.Key);
                    continue;
                }
                // Results for entries that were replaced or invalidated while building are dropped
                // here. An invalidated entry that is left behind stays until Require or the unload
                // delay removes it.
                if(entries.TryGetValue(entry.Key,out var current)&&current==entry&&!entry.Invalidated)
                {
                    var b0=watch.Elapsed.TotalMilliseconds;Integrate(entry,job.Result,true); var dt=watch.Elapsed.TotalMilliseconds-b0;TotalIntegrationMs+=dt;MaxIntegrationMs=Math.Max(MaxIntegrationMs,dt);
                }
                // otherwise result is discarded (entry no longer wanted)
            }
            if(waiting.Count>0 && running.Count<MaxConcurrentJobs)
            {
                // Lower values run first; for example, priorities 5, -1 and 2 are scheduled in the
                // order -1, 2, 5.
                waiting.Sort((a,b)=>a.Priority.CompareTo(b.Priority));
                int take=0;
                while(take<waiting.Count && running.Count<MaxConcurrentJobs)
                {
                    var entry=waiting[take++];var key=entry.Key;
                    var token=cancellation.Token;
                    // The key is captured instead of the entry. A cancelled token yields null,
                    // which Integrate ignores.
                    entry.Job=Task.Run(()=>token.IsCancellationRequested?null:Build(key),token);
                    running.Add(entry);
                }
                // Scheduled entries always form a prefix of the sorted list, so they are removed
                // in one range.
                waiting.RemoveRange(0,take);
            }
            // unload unwanted chunks
            removal.Clear();
            foreach(var pair in entries)
                if(now-pair.Value.LastRequired>UnloadDelay)removal.Add(pair.Key);
            foreach(var key in removal)Unload(key);
        }
        /// <summary>
        /// Converts the builder's interleaved double arrays to Unity types. Positions and normals
        /// use a stride of 3, so vertex 2 reads indices 6, 7 and 8. Colors also use stride 3 with
        /// alpha forced to 1, and layers use stride 4.
        /// </summary>
        Built Build(ChunkKey key)
        {
            var data=PatchBuilder.Build(terrain,key,segments,optionsFor(key));
            int n=data.VertexCount;
            var built=new Built{Vertices=new Vector3[n],Triangles=data.Triangles,
                Origin=data.Origin,MinRadius=data.MinRadius,MaxRadius=data.MaxRadius};
            for(int i=0;i<n;i++)built.Vertices[i]=new Vector3((float)data.Vertices[i*3],(float)data.Vertices[i*3+1],(float)data.Vertices[i*3+2]);
            if(data.Normals!=null){built.Normals=new Vector3[n];for(int i=0;i<n;i++)built.Normals[i]=new Vector3((float)data.Normals[i*3],(float)data.Normals[i*3+1],(float)data.Normals[i*3+2]);}
            if(data.Colors!=null){built.Colors=new Color32[n];for(int i=0;i<n;i++)built.Colors[i]=new Color((float)data.Colors[i*3],(float)data.Colors[i*3+1],(float)data.Colors[i*3+2],1f);}
            if(data.Layers!=null){built.Layers=new Vector4[n];for(int i=0;i<n;i++)built.Layers[i]=new Vector4((float)data.Layers[i*4],(float)data.Layers[i*4+1],(float)data.Layers[i*4+2],(float)data.Layers[i*4+3]);}
            if(BuildExtra!=null)built.Extra=BuildExtra(key);
            return built;
        }
        /// <summary>
        /// Runs on the main thread because it creates Unity objects. A null result from a cancelled
        /// build creates nothing.
        /// </summary>
        void Integrate(Entry entry,Built built,bool bakeAsync)
        {
            if(built==null)return;
            var mesh=new Mesh{name=namePrefix+entry.Key.Id};
            // A 16-bit index buffer cannot address more than 65535 vertices, so larger patches
            // switch to 32-bit indices.
            if(built.Vertices.Length>65535)mesh.indexFormat=IndexFormat.UInt32;
            mesh.SetVertices(built.Vertices);
            if(built.Normals!=null)mesh.SetNormals(built.Normals);
            if(built.Colors!=null)mesh.SetColors(built.Colors);
            // The four layer weights go into UV channel 2 as a Vector4.
            if(built.Layers!=null)mesh.SetUVs(2,built.Layers);
            mesh.SetTriangles(built.Triangles,0,true);
            var go=new GameObject(namePrefix+entry.Key.Id){layer=layer};
            go.transform.SetParent(parent,false);
            // The double-precision origin is kept on the entry so that OnOriginShifted can
            // reposition the chunk later.
            entry.Origin=built.Origin;go.transform.position=FloatingOrigin.ToLocal(built.Origin);
            if(material!=null && built.Vertices.Length>0)
            {
                go.AddComponent<MeshFilter>().sharedMesh=mesh;
                entry.Renderer=go.AddComponent<MeshRenderer>();
                entry.Renderer.sharedMaterial=material;entry.Renderer.enabled=entry.Visible;
            }
            // The mesh is kept even when there is no renderer, because the collider and Unload
            // both use it.
            entry.GameObject=go;entry.Mesh=mesh;entry.Data=built;
            if(!colliders){MarkReady(entry);return;}
            if(bakeAsync)
            {
                // bake off the main thread; collider attaches when the job completes
                entry.Bake=new BakeJob{MeshId=mesh.GetInstanceID(),Options=CookingOptions}.Schedule();
                entry.Baking=true;baking.Add(entry);
                return;
            }
            AttachCollider(entry);
        }
        /// <summary>
        /// Complete blocks the main thread until the bake job has finished.
        /// </summary>
        void FinishBake(Entry entry)
        {
            entry.Bake.Complete();entry.Baking=false;baking.Remove(entry);AttachCollider(entry);
        }
        void AttachCollider(Entry entry)
        {
            var collider=entry.GameObject.AddComponent<MeshCollider>();
            collider.cookingOptions=CookingOptions;collider.sharedMesh=entry.Mesh;
            MarkReady(entry);
        }
        struct BakeJob:IJob
        {
            public int MeshId;public MeshColliderCookingOptions Options;
            public void Execute(){Physics.BakeMesh(MeshId,false,Options);}
        }
        /// <summary>
        /// The Extra object is read before Data is cleared, so the entry no longer holds the built
        /// arrays. If a ChunkLoaded handler throws, TotalBuilt is rolled back here. LoadedCount is
        /// rolled back by PrepareInvalidation, and Unload skips its own decrement because the entry
        /// is already invalidated.
        /// </summary>
        void MarkReady(Entry entry)
        {
            entry.Ready=true;LoadedCount++;TotalBuilt++;
            var extra=entry.Data?.Extra;entry.Data=null;
            try
            {
                ChunkLoaded?.Invoke(entry.Key,entry.GameObject,extra);
            }
            catch(Exception caught)
            {
                UnityEngine.Debug.LogException(caught);
                TotalBuilt--;
                // Hooks must not unexpectedly tear down the terrain dependency surface.
                // If a hook does so despite the documented contract, this cleanup remains safe.
                try{InvalidateEntry(entry);}
                catch(Exception cleanup){throw new AggregateException("terrain_chunk_attachment_cleanup_failed",caught,cleanup);}
                throw;
            }
        }
        /// <summary>
        /// Hides the chunk and takes it out of LoadedCount, but leaves it registered. Unload later
        /// skips the decrement for invalidated entries, so the count drops only once.
        /// </summary>
        internal void PrepareInvalidation(ChunkKey key)
        {
            if(!entries.TryGetValue(key,out var entry)||entry.Invalidated)return;
            entry.Invalidated=true;
            waiting.Remove(entry);
            if(entry.Ready)LoadedCount--;
            if(entry.GameObject!=null)entry.GameObject.SetActive(false);
        }
        /// <summary>
        /// Checks every key before adding any, so a conflicting key leaves the fence unchanged;
        /// duplicates within one list are harmless.
        /// </summary>
        internal void BeginInvalidationBatch(IReadOnlyList<ChunkKey> keys)
        {
            foreach(var key in keys)
                if(invalidationFence.Contains(key))
                    throw new InvalidOperationException("terrain_chunk_invalidation_in_progress");
            foreach(var key in keys)invalidationFence.Add(key);
        }
        internal void EndInvalidationBatch(IReadOnlyList<ChunkKey> keys)
        {
            foreach(var key in keys)invalidationFence.Remove(key);
        }
        internal void EnsureNoInvalidationBatch()
        {
            if(invalidationFence.Count>0)
                throw new InvalidOperationException("terrain_chunk_invalidation_in_progress");
        }
        internal void EnsureUsable()
        {
            if(disposing)throw new InvalidOperationException("terrain_chunk_disposal_in_progress");
            if(disposed)throw new ObjectDisposedException(nameof(TerrainChunkSet));
        }
        /// <summary>
        /// Unlike EnsureUsable, this passes after disposal, so calling Dispose again simply
        /// returns.
        /// </summary>
        internal void EnsureCanDispose()
        {
            EnsureNoInvalidationBatch();
            if(disposing)throw new InvalidOperationException("terrain_chunk_disposal_in_progress");
        }
        /// <summary>
        /// A single failure is rethrown with its original stack trace, several are wrapped
        /// together, and an empty list throws nothing.
        /// </summary>
        internal static void ThrowCleanupFailures(List<Exception> errors,string message)
        {
            if(errors.Count==1)ExceptionDispatchInfo.Capture(errors[0]).Throw();
            if(errors.Count>1)throw new AggregateException(message,errors);
        }
        internal void Invalidate(ChunkKey key)
        {
            if(entries.TryGetValue(key,out var entry))InvalidateEntry(entry);
        }
        /// <summary>
        /// Acts only while this exact entry still owns its key, and checks that again before
        /// unloading.
        /// </summary>
        void InvalidateEntry(Entry entry)
        {
            if(!entries.TryGetValue(entry.Key,out var owner)||owner!=entry)return;
            PrepareInvalidation(entry.Key);
            if(entries.TryGetValue(entry.Key,out owner)&&owner==entry)Unload(entry.Key);
        }
        /// <summary>
        /// Any pending bake is completed first, because the bake job reads the mesh that is
        /// destroyed below. Hooks run only for Ready entries, and the finally block destroys the
        /// GameObject and mesh even if a hook throws.
        /// </summary>
        void Unload(ChunkKey key)
        {
            if(!entries.TryGetValue(key,out var e))return;
            entries.Remove(key);waiting.Remove(e);
            if(e.Baking){e.Bake.Complete();e.Baking=false;baking.Remove(e);}
            // running job keeps its own references (mesh data + origin) and its result will be discarded as obsolete
            try
            {
                // Only chunks accepted by the content can own typed resources. Mesh cleanup
                // is unconditional below; reversed order would destroy the typed identity.
                if(e.Ready)
                {
                    if(!e.Invalidated)LoadedCount--;
                    ChunkCleanup?.Invoke(key);
                    if(e.GameObject!=null)ChunkUnloading?.Invoke(key,e.GameObject);
                }
            }
            finally
            {
                if(e.GameObject!=null){e.GameObject.SetActive(false);UnityEngine.Object.Destroy(e.GameObject);}
                UnityEngine.Object.Destroy(e.Mesh);
                e.GameObject=null;
            }
        }
        /// <summary>
        /// Collects failures so that one failing Unload does not stop the rest. The key list is
        /// copied because Unload removes from entries.
        /// </summary>
        public void Dispose()
        {
            EnsureCanDispose();
            if(disposed)return;
            disposing=true;
            var errors=new List<Exception>();
            try
            {
                FloatingOrigin.Shifted-=OnOriginShifted;
                try{cancellation.Cancel();}catch(Exception caught){errors.Add(caught);}
                foreach(var key in new List<ChunkKey>(entries.Keys))
                {
                    try{Unload(key);}
                    catch(Exception caught){errors.Add(caught);}
                }
            }
            finally
            {
                // Running tasks are not awaited; only the references to them are dropped.
                running.Clear();
                disposed=true;
                disposing=false;
            }
            // Failures are raised only after the set has been marked disposed.
            ThrowCleanupFailures(errors,"terrain_chunk_disposal_failed");
        }
        /// <summary>
        /// Holds the output of one build, converted to Unity types off the main thread and handed
        /// over to Integrate.
        /// </summary>
        sealed class Built
        {
            public Vector3[] Vertices; public Vector3[] Normals; public Color32[] Colors; public Vector4[] Layers; public object Extra; public int[] Triangles;
            public Vec3d Origin; public double MinRadius,MaxRadius;
        }
        sealed class Entry
        {
            public ChunkKey Key;
            public GameObject GameObject;
            public Mesh Mesh;
            public MeshRenderer Renderer;
            /// <summary>
            /// A chunk counts as loaded only once it has a GameObject, is Ready and is not
            /// invalidated, so it is not loaded while its collider is still baking.
            /// </summary>
            public bool Loaded=>GameObject!=null&&Ready&&!Invalidated;
            public Vec3d Origin;
            public Task<Built> Job;
            /// <summary>
            /// Baking stays true until FinishBake or Unload completes the handle.
            /// </summary>
            public JobHandle Bake;public bool Baking;
            public Built Data;
            public float LastRequired;
            public double Priority;
            public bool Ready;
            public bool Invalidated;
            public bool Visible=true;
        }
    }
}
