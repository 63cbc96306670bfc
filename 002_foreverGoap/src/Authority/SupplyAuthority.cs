/*
 * Validates and commits supply actions for actors. It rebuilds planning facts from the inventory
 * store, checks them against the configured supply definition and records one receipt per command
 * id. ExecuteAsync and BeginMealAsync take a per-actor gate and return any existing receipt for
 * the same command. Otherwise they commit a PersistentAction through the store. Arrive and Pickup
 * consult an ISupplyMovementAuthority for travel and range, while the built-in timed variant only
 * waits for distance over speed and never supplies proof. Failed checks become short codes stored
 * on the committed action instead of exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Execution;
using forever.Goap.Planning;

namespace forever.Goap.Authority
{
    /// <summary>
    /// Persistence boundary that the authority reads actors, sites and quantities from and commits
    /// actions to. A null from FindReceiptAsync is how ExecuteLockedAsync and BeginMealAsync detect
    /// a command that has not been committed yet.
    /// </summary>
    public interface IInventoryAuthorityStore
    {
        Task<ActorState> ReadActorAsync(Guid actorId, CancellationToken cancellationToken);
        Task<IReadOnlyList<SupplySite>> ReadSitesAsync(Guid scenarioId, CancellationToken cancellationToken);
        /// <summary>
        /// CaptureAsync passes both a site id and the actor id as the container, so the actor's own
        /// inventory is read through this same call.
        /// </summary>
        Task<int> ReadQuantityAsync(Guid containerId, Guid itemId, CancellationToken cancellationToken);
        Task<ActionReceipt> FindReceiptAsync(Guid actorId, Guid commandId, CancellationToken cancellationToken);
        Task<ActionReceipt> CommitAsync(PersistentAction action, CancellationToken cancellationToken);
    }

    public interface IMovementDelay
    {
        Task WaitAsync(TimeSpan duration, CancellationToken cancellationToken);
    }

    /// <summary>Real-time pacing only; every outcome is still chosen and committed by the Authority.</summary>
    public sealed class RealtimeMovementDelay : IMovementDelay
    {
        public Task WaitAsync(TimeSpan duration, CancellationToken cancellationToken) =>
            Task.Delay(duration, cancellationToken);
    }

    /// <summary>Physical pickup range and arrival evidence owned by the Authority.</summary>
    public interface ISupplyMovementAuthority
    {
        /// <summary>True only when arrival is a measured physical event, not an assigned delay.</summary>
        bool ProvidesPhysicalArrival { get; }

        /// <summary>
        /// Called only for Arrive, and only after preconditions and the actor version have passed.
        /// The reason in a Rejected result becomes the committed failure code.
        /// </summary>
        Task<SupplyMovementResult> MoveAsync(ActionRequest request, ActorState actor, SupplySiteDefinition target, double speed, CancellationToken cancellationToken);

        /// <summary>
        /// Called only for Pickup, under the same conditions as MoveAsync.
        /// </summary>
        Task<SupplyMovementResult> CheckPickupRangeAsync(ActorState actor, SupplySiteDefinition target, CancellationToken cancellationToken);
    }

    public sealed class SupplyMovementResult
    {
        private SupplyMovementResult(string failure, SupplyMovementProof proof)
        {
            Failure = failure;
            Proof = proof;
        }

        /// <summary>An empty failure means the primitive may commit.</summary>
        public string Failure { get; }
        public SupplyMovementProof Proof { get; }
        /// <summary>
        /// Rejected refuses blank reasons and Arrived passes an empty string, so Failure alone
        /// decides success. A rejected result always has a null Proof.
        /// </summary>
        public bool Succeeded => Failure.Length == 0;

        public static SupplyMovementResult Arrived(SupplyMovementProof proof) => new SupplyMovementResult("", proof);
        public static SupplyMovementResult Rejected(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("Movement rejection requires a reason.", nameof(reason));
            return new SupplyMovementResult(reason, null);
        }
    }

    public sealed class SupplyAuthority : IResidentSupplyPort, IAuthoritativeActionPort
    {
        /// <summary>
        /// BeginMealAsync accepts only this action id. SupplyDefinition refuses any planner action
        /// whose executor resolves to BeginMeal.
        /// </summary>
        public const string BeginMealActionId = "begin_meal";

        private readonly SupplyDefinition definition;
        private readonly IInventoryAuthorityStore store;
        private readonly ISupplyMovementAuthority movement;
        /// <summary>
        /// Holds one single-slot semaphore per actor id, shared by ExecuteAsync and BeginMealAsync.
        /// Two commands for the same actor therefore never run their read, check and commit steps
        /// at once, while different actors proceed in parallel. Entries are created on first use
        /// and kept.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, SemaphoreSlim> actorGates = new ConcurrentDictionary<Guid, SemaphoreSlim>();

        /// <summary>
        /// Wraps the delay in a TimedMovementAuthority. Under this constructor, actors that require
        /// physical arrival are refused Arrive and Pickup.
        /// </summary>
        public SupplyAuthority(SupplyDefinition definition, IInventoryAuthorityStore store, IMovementDelay delay)
            : this(definition, store, new TimedMovementAuthority(delay))
        {
        }

        public SupplyAuthority(SupplyDefinition definition, IInventoryAuthorityStore store, ISupplyMovementAuthority movement)
        {
            this.definition = definition ?? throw new ArgumentNullException(nameof(definition));
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.movement = movement ?? throw new ArgumentNullException(nameof(movement));
        }

        /// <summary>
        /// Returns the actor together with a planning state holding location, fed as 0 or 1, the
        /// actor's food count and one quantity fact per configured site. It throws when the stored
        /// scenario disagrees with the definition.
        /// </summary>
        public async Task<SupplySnapshot> CaptureAsync(Guid actorId, CancellationToken cancellationToken)
        {
            ActorState actor = await store.ReadActorAsync(actorId, cancellationToken).ConfigureAwait(false);
            IReadOnlyList<SupplySite> sites = await store.ReadSitesAsync(actor.ScenarioId, cancellationToken).ConfigureAwait(false);
            IReadOnlyList<SupplySiteDefinition> configured = definition.Sites;
            // Equal counts, together with FindSite succeeding for each configured target, mean
            // every configured target maps to exactly one stored site.
            if (sites.Count != configured.Count) throw new InvalidOperationException("Scenario site count differs from its definition.");

            Dictionary<string, int> facts = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                ["location"] = actor.Location,
                ["fed"] = actor.Fed ? 1 : 0,
                ["food"] = 0
            };
            Guid foodItem = Guid.Empty;
            foreach (SupplySiteDefinition configuredSite in configured)
            {
                SupplySite site = FindSite(sites, configuredSite.TargetId);
                if (site.ScenarioId != actor.ScenarioId || site.LocationIndex != configuredSite.LocationIndex ||
                    site.PositionX != configuredSite.PositionX || site.PositionZ != configuredSite.PositionZ)
                    throw new InvalidOperationException("Authoritative site differs from its planning definition.");
                // Every site must stock the same item, because both the single food fact and
                // Consume's committed item come from it.
                if (foodItem != Guid.Empty && foodItem != site.ItemId) throw new InvalidOperationException("The supply vertical requires one canonical food item.");
                foodItem = site.ItemId;
                // Add throws if two sites share a quantity fact id, or if one reuses location, fed
                // or food.
                facts.Add(configuredSite.QuantityFactId, await store.ReadQuantityAsync(site.SiteId, site.ItemId, cancellationToken).ConfigureAwait(false));
            }
            // The food fact is the actor's own stock of that item, read with the actor id as the
            // container.
            facts["food"] = await store.ReadQuantityAsync(actorId, foodItem, cancellationToken).ConfigureAwait(false);
            if (actor.InventoryCapacity != definition.InventoryCapacity) throw new InvalidOperationException("Actor inventory capacity differs from the definition.");
            return new SupplySnapshot(actor, definition.Domain.CreateState(facts));
        }

        public Task<ActionReceipt> FindReceiptAsync(Guid actorId, Guid commandId, CancellationToken cancellationToken) =>
            store.FindReceiptAsync(actorId, commandId, cancellationToken);

        public async Task<ActionReceipt> ExecuteAsync(ActionRequest request, CancellationToken cancellationToken)
        {
            SemaphoreSlim gate = actorGates.GetOrAdd(request.ActorId, _ => new SemaphoreSlim(1, 1));
            // The wait sits outside the try, so a cancelled wait throws without releasing a slot
            // it never took.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await ExecuteLockedAsync(request, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        private async Task<ActionReceipt> ExecuteLockedAsync(ActionRequest request, CancellationToken cancellationToken)
        {
            // A stored receipt for this command id is returned unchanged when the request matches,
            // so retries never run the action twice. The same id with a different request throws.
            ActionReceipt existing = await FindReceiptAsync(request.ActorId, request.CommandId, cancellationToken).ConfigureAwait(false);
            if (existing != null)
            {
                if (!existing.Request.Matches(request)) throw new InvalidOperationException("Command identifier reused for a different request.");
                return existing;
            }
            // A version mismatch throws before anything is committed, so no receipt exists for
            // such a request.
            if (request.DefinitionVersion != definition.Domain.Version) throw new ArgumentException("Definition version mismatch.");
            ActionDefinition action = definition.Domain.GetAction(request.ActionId);
            SupplyOperation operation = SupplyDefinition.ResolveOperation(action);
            SupplySnapshot snapshot = await CaptureAsync(request.ActorId, cancellationToken).ConfigureAwait(false);
            // Sites are read again because the snapshot carries only the actor and the facts,
            // while the commit needs the stored site and item ids.
            IReadOnlyList<SupplySite> sites = await store.ReadSitesAsync(snapshot.Actor.ScenarioId, cancellationToken).ConfigureAwait(false);
            // Consume has no target site. sites[0] only supplies the item id, which CaptureAsync
            // has already shown to be the same at every site, and the committed site id is left as
            // Guid.Empty.
            SupplySite site = operation == SupplyOperation.Consume ? sites[0] : FindSite(sites, action.TargetId);

            string validationFailure = CheckPreconditions(action, snapshot.Facts);
            SupplyMovementProof proof = null;
            // This overrides any precondition code. An actor needing physical arrival gets
            // physical_authority_required for Arrive or Pickup whenever the movement authority
            // cannot measure arrival.
            if (snapshot.Actor.RequiresPhysicalArrival && !movement.ProvidesPhysicalArrival &&
                (operation == SupplyOperation.Arrive || operation == SupplyOperation.Pickup))
                validationFailure = "physical_authority_required";
            // Movement runs only when validation passed and the caller's expected actor version
            // equals the stored one. Otherwise no travel or range check happens before the commit.
            if (validationFailure.Length == 0 && request.ExpectedActorVersion == snapshot.Actor.Version)
            {
                // Consume yields null here and keeps the empty failure from the precondition
                // check.
                SupplyMovementResult result = operation == SupplyOperation.Arrive
                    ? await movement.MoveAsync(request, snapshot.Actor, definition.GetSite(action.TargetId), definition.MovementSpeed, cancellationToken).ConfigureAwait(false)
                    : operation == SupplyOperation.Pickup
                        ? await movement.CheckPickupRangeAsync(snapshot.Actor, definition.GetSite(action.TargetId), cancellationToken).ConfigureAwait(false)
                        : null;
                if (result != null)
                {
                    validationFailure = result.Failure;
                    proof = result.Proof;
                    // A successful move for an actor that requires physical arrival must carry
                    // proof. The code throws instead of committing an unproven arrival.
                    if (result.Succeeded && snapshot.Actor.RequiresPhysicalArrival && proof == null)
                        throw new InvalidOperationException("Physical movement authority supplied no arrival proof.");
                }
            }
            // A rejected command still commits a receipt so retries cannot invent a second outcome.
            return await store.CommitAsync(new PersistentAction(request, operation, operation == SupplyOperation.Consume ? Guid.Empty : site.SiteId, site.ItemId, action.Amount, validationFailure, proof), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Record hunger once. The planner observes this effect; it never authors it.</summary>
        public async Task<ActionReceipt> BeginMealAsync(ActionRequest request, CancellationToken cancellationToken)
        {
            // Checked before the gate, so a malformed meal request never waits and never commits.
            if (request.ActionId != BeginMealActionId || request.DefinitionVersion != definition.Domain.Version) throw new ArgumentException("Invalid server-side meal observation.");
            SemaphoreSlim gate = actorGates.GetOrAdd(request.ActorId, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                ActionReceipt existing = await FindReceiptAsync(request.ActorId, request.CommandId, cancellationToken).ConfigureAwait(false);
                if (existing != null)
                {
                    if (!existing.Request.Matches(request)) throw new InvalidOperationException("Meal observation identifier collision.");
                    return existing;
                }
                // Commits with no site, no item, zero amount and no failure code.
                return await store.CommitAsync(new PersistentAction(request, SupplyOperation.BeginMeal, Guid.Empty, Guid.Empty, 0, ""), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Linear search by target id that returns the first match and throws when none matches.
        /// </summary>
        private static SupplySite FindSite(IReadOnlyList<SupplySite> sites, string targetId)
        {
            foreach (SupplySite site in sites) if (site.TargetId == targetId) return site;
            throw new InvalidOperationException("Missing authoritative site: " + targetId);
        }

        /// <summary>
        /// Returns the code for the first failing precondition, or an empty string when all pass.
        /// Any comparison other than EqualTo and AtLeast is treated as at-most. For example, a
        /// location EqualTo 2 condition with the actor at 1 yields out_of_range. A failing fact
        /// whose id starts with source_ yields source_empty, and any other failing fact yields
        /// precondition_failed.
        /// </summary>
        private static string CheckPreconditions(ActionDefinition action, PlanningState state)
        {
            foreach (FactCondition condition in action.Preconditions)
            {
                int value = state.Get(condition.FactId);
                bool accepted = condition.Comparison == Comparison.EqualTo ? value == condition.Value :
                    condition.Comparison == Comparison.AtLeast ? value >= condition.Value : value <= condition.Value;
                if (!accepted) return condition.FactId == "location" ? "out_of_range" : condition.FactId.StartsWith("source_", StringComparison.Ordinal) ? "source_empty" : "precondition_failed";
            }
            return string.Empty;
        }

        /// <summary>
        /// Movement authority that only paces time. It never measures position and always reports
        /// arrival without proof.
        /// </summary>
        private sealed class TimedMovementAuthority : ISupplyMovementAuthority
        {
            private readonly IMovementDelay delay;

            public TimedMovementAuthority(IMovementDelay delay)
            {
                this.delay = delay ?? throw new ArgumentNullException(nameof(delay));
            }

            public bool ProvidesPhysicalArrival => false;

            public async Task<SupplyMovementResult> MoveAsync(ActionRequest request, ActorState actor, SupplySiteDefinition target, double speed, CancellationToken ct)
            {
                // Despite its name, distance holds the X difference and deltaZ holds the Z
                // difference. The wait in seconds is their Euclidean length over speed: from (0,0)
                // to (3,4) at speed 2 it is 5 / 2 = 2.5 s.
                double distance = (double)(target.PositionX - actor.PositionX), deltaZ = (double)(target.PositionZ - actor.PositionZ);
                await delay.WaitAsync(TimeSpan.FromSeconds(Math.Sqrt(distance * distance + deltaZ * deltaZ) / speed), ct).ConfigureAwait(false);
                return SupplyMovementResult.Arrived(null);
            }

            /// <summary>
            /// Range is not checked; only cancellation can stop a pickup here.
            /// </summary>
            public Task<SupplyMovementResult> CheckPickupRangeAsync(ActorState actor, SupplySiteDefinition target, CancellationToken ct)
            {
                ct.ThrowIfCancellationRequested();
                return Task.FromResult(SupplyMovementResult.Arrived(null));
            }
        }
    }
}
