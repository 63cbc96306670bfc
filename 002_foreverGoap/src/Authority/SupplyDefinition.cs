/*
 * Holds the configuration and the stored records the supply authority works with. SupplyDefinition
 * checks a GOAP domain against a list of sites when it is constructed. It requires unique targets
 * and locations, an initial state the domain can build, and for every action a supported primitive
 * whose target, amount and effects match what the authority commits. ActorState and SupplySite
 * validate stored values in their constructors, SupplySnapshot pairs an actor with planning facts,
 * and PersistentAction is the record handed to the store on commit.
 */
using System;
using System.Collections.Generic;
using forever.Goap.Planning;

namespace forever.Goap.Authority
{
    /// <summary>
    /// locationIndex must be at least 1, while the initial state places the actor at location 0, so
    /// the starting location never equals a site.
    /// </summary>
    public sealed class SupplySiteDefinition
    {
        public SupplySiteDefinition(string targetId, string quantityFactId, int locationIndex, decimal positionX, decimal positionZ, int initialAmount)
        {
            if (string.IsNullOrWhiteSpace(targetId) || string.IsNullOrWhiteSpace(quantityFactId) || locationIndex < 1 || initialAmount < 0) throw new ArgumentException("Invalid supply site definition.");
            TargetId = targetId;
            QuantityFactId = quantityFactId;
            LocationIndex = locationIndex;
            PositionX = positionX;
            PositionZ = positionZ;
            InitialAmount = initialAmount;
        }

        public string TargetId { get; }
        public string QuantityFactId { get; }
        public int LocationIndex { get; }
        public decimal PositionX { get; }
        public decimal PositionZ { get; }
        public int InitialAmount { get; }
    }

    public sealed class SupplyDefinition
    {
        /// <summary>
        /// Lookup by target id, filled by the constructor, which rejects duplicate ids.
        /// </summary>
        private readonly Dictionary<string, SupplySiteDefinition> sitesById = new Dictionary<string, SupplySiteDefinition>(StringComparer.Ordinal);

        public SupplyDefinition(GoapDomain domain, IEnumerable<SupplySiteDefinition> sites, int inventoryCapacity, double speed)
        {
            Domain = domain ?? throw new ArgumentNullException(nameof(domain));
            // Capacity must be at least 1 and speed must be finite and positive, since
            // TimedMovementAuthority divides distance by it.
            if (inventoryCapacity < 1 || double.IsNaN(speed) || double.IsInfinity(speed) || speed <= 0) throw new ArgumentException("Invalid inventory capacity or movement speed.");
            InventoryCapacity = inventoryCapacity;
            MovementSpeed = speed;
            List<SupplySiteDefinition> ordered = new List<SupplySiteDefinition>();
            HashSet<int> locations = new HashSet<int>();
            foreach (SupplySiteDefinition site in sites ?? throw new ArgumentNullException(nameof(sites)))
            {
                // A site is rejected if its target id or its location index is already taken.
                // TryAdd leaves the earlier entry in place before the throw.
                if (!sitesById.TryAdd(site.TargetId, site) || !locations.Add(site.LocationIndex)) throw new ArgumentException("Duplicate site or location.");
                ordered.Add(site);
            }
            if (ordered.Count == 0) throw new ArgumentException("Supply requires at least one site.");
            Sites = ordered.AsReadOnly();

            // The initial state puts the actor at location 0, unfed and with no food, and each
            // site at its InitialAmount. Add throws when a quantity fact id repeats or collides
            // with one of these three names. The state created from it is not kept.
            Dictionary<string, int> initial = new Dictionary<string, int>(StringComparer.Ordinal) { ["location"] = 0, ["food"] = 0, ["fed"] = 0 };
            foreach (SupplySiteDefinition site in Sites) initial.Add(site.QuantityFactId, site.InitialAmount);
            Domain.CreateState(initial);

            // Every planner action is checked once here, so ExecuteLockedAsync can rely on its
            // operation, target, amount and effects.
            foreach (ActionDefinition action in Domain.Actions)
            {
                SupplyOperation operation = ResolveOperation(action);
                if (operation == SupplyOperation.BeginMeal) throw new ArgumentException("Meal demand is a server-side observation, not a planner action.");
                // GetSite throws for an unknown target, which rejects Arrive and Pickup actions
                // aimed at no configured site.
                if (operation != SupplyOperation.Consume) GetSite(action.TargetId);
                // Arrive must move no amount, while Pickup and Consume must move a positive
                // amount. For example, an Arrive with Amount 1 or a Pickup with Amount 0 is
                // refused.
                if ((operation == SupplyOperation.Arrive && action.Amount != 0) || (operation != SupplyOperation.Arrive && action.Amount <= 0)) throw new ArgumentException("Action amount does not match the primitive.");
                ValidateEffects(action, operation);
            }
        }

        public GoapDomain Domain { get; }
        public IReadOnlyList<SupplySiteDefinition> Sites { get; }
        public int InventoryCapacity { get; }
        public double MovementSpeed { get; }

        public SupplySiteDefinition GetSite(string targetId)
        {
            if (!sitesById.TryGetValue(targetId, out SupplySiteDefinition site)) throw new ArgumentException("Unknown supply target: " + targetId);
            return site;
        }

        /// <summary>
        /// Parses the executor key case-sensitively. IsDefined also rejects numeric strings that
        /// parse to values outside the enum.
        /// </summary>
        public static SupplyOperation ResolveOperation(ActionDefinition action)
        {
            if (!Enum.TryParse(action.ExecutorKey, false, out SupplyOperation operation) || !Enum.IsDefined(typeof(SupplyOperation), operation))
                throw new ArgumentException("Unsupported supply primitive: " + action.ExecutorKey);
            return operation;
        }

        /// <summary>
        /// Builds the effects each primitive must declare, then compares them with the action's
        /// effects by count and by fact, kind and value. For example, a Pickup with Amount 2 must
        /// declare food Increase 2 and its site's quantity fact Increase -2. A Consume with Amount
        /// 1 must declare food Increase -1 and fed Set 1.
        /// </summary>
        private void ValidateEffects(ActionDefinition action, SupplyOperation operation)
        {
            Dictionary<string, (EffectKind Kind, int Value)> expected = new Dictionary<string, (EffectKind, int)>(StringComparer.Ordinal);
            if (operation == SupplyOperation.Arrive) expected.Add("location", (EffectKind.Set, GetSite(action.TargetId).LocationIndex));
            else if (operation == SupplyOperation.Pickup)
            {
                expected.Add("food", (EffectKind.Increase, action.Amount));
                expected.Add(GetSite(action.TargetId).QuantityFactId, (EffectKind.Increase, -action.Amount));
            }
            else
            {
                expected.Add("food", (EffectKind.Increase, -action.Amount));
                expected.Add("fed", (EffectKind.Set, 1));
            }
            if (action.Effects.Count != expected.Count) throw new ArgumentException("Primitive effects differ from the authority: " + action.Id);
            foreach (FactEffect effect in action.Effects)
                if (!expected.TryGetValue(effect.FactId, out (EffectKind Kind, int Value) effectSpec) || effectSpec.Kind != effect.Kind || effectSpec.Value != effect.Value)
                    throw new ArgumentException("Primitive effects differ from the authority: " + action.Id);
        }
    }

    /// <summary>
    /// Stored actor values. Location may be 0, the starting value, while version and meals
    /// completed must not be negative and capacity must be at least 1.
    /// </summary>
    public sealed class ActorState
    {
        public ActorState(Guid actorId, Guid scenarioId, int location, decimal x, decimal z, bool fed, long version, int capacity, bool requiresPhysicalArrival = false, Execution.SupplyPosition worldPosition = null, int mealsCompleted = 0)
        {
            if (actorId == Guid.Empty || scenarioId == Guid.Empty || location < 0 || version < 0 || capacity < 1 || mealsCompleted < 0) throw new ArgumentException("Invalid authoritative actor state.");
            ActorId = actorId;
            ScenarioId = scenarioId;
            Location = location;
            PositionX = x;
            PositionZ = z;
            Fed = fed;
            Version = version;
            InventoryCapacity = capacity;
            RequiresPhysicalArrival = requiresPhysicalArrival;
            WorldPosition = worldPosition;
            MealsCompleted = mealsCompleted;
        }

        public Guid ActorId { get; }
        public Guid ScenarioId { get; }
        public int Location { get; }
        public decimal PositionX { get; }
        public decimal PositionZ { get; }
        public bool Fed { get; }
        public long Version { get; }
        public int InventoryCapacity { get; }
        public bool RequiresPhysicalArrival { get; }
        public Execution.SupplyPosition WorldPosition { get; }
        public int MealsCompleted { get; }
    }

    /// <summary>
    /// Stored site. Its ids must be non-empty and its location at least 1, the same rule
    /// SupplySiteDefinition applies.
    /// </summary>
    public sealed class SupplySite
    {
        public SupplySite(Guid siteId, string targetId, Guid scenarioId, Guid itemId, int locationIndex, decimal positionX, decimal positionZ)
        {
            if (siteId == Guid.Empty || scenarioId == Guid.Empty || itemId == Guid.Empty || locationIndex < 1 || string.IsNullOrWhiteSpace(targetId)) throw new ArgumentException("Invalid authoritative site.");
            SiteId = siteId;
            TargetId = targetId;
            ScenarioId = scenarioId;
            ItemId = itemId;
            LocationIndex = locationIndex;
            PositionX = positionX;
            PositionZ = positionZ;
        }

        public Guid SiteId { get; }
        public string TargetId { get; }
        public Guid ScenarioId { get; }
        public Guid ItemId { get; }
        public int LocationIndex { get; }
        public decimal PositionX { get; }
        public decimal PositionZ { get; }
    }

    public sealed class SupplySnapshot
    {
        public SupplySnapshot(ActorState actor, PlanningState facts)
        {
            Actor = actor;
            Facts = facts;
        }

        public ActorState Actor { get; }
        public PlanningState Facts { get; }
    }

    /// <summary>
    /// Record passed to IInventoryAuthorityStore.CommitAsync. An empty ValidationFailure marks a
    /// primitive allowed to take effect, and any other value is the refusal code. Consume and
    /// BeginMeal carry no site id, and BeginMeal carries no item.
    /// </summary>
    public sealed class PersistentAction
    {
        public PersistentAction(Execution.ActionRequest request, SupplyOperation operation, Guid siteId, Guid itemId, int amount, string validationFailure, Execution.SupplyMovementProof movementProof = null)
        {
            Request = request;
            Operation = operation;
            SiteId = siteId;
            ItemId = itemId;
            Amount = amount;
            ValidationFailure = validationFailure;
            MovementProof = movementProof;
        }

        public Execution.ActionRequest Request { get; }
        public SupplyOperation Operation { get; }
        public Guid SiteId { get; }
        public Guid ItemId { get; }
        public int Amount { get; }
        public string ValidationFailure { get; }
        public Execution.SupplyMovementProof MovementProof { get; }
    }
}
