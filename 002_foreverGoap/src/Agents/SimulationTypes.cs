using System;
using forever.Goap.Authority;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    /// <summary>
    /// Profiled stages. SimulationPerformance uses the values as array indexes, so they run
    /// contiguously from 0.
    /// </summary>
    public enum SimulationStage
    {
        Intent,
        Checkpoint,
        Snapshot,
        DomainClone,
        DomainTransition,
        ActionSerialization,
        ResidentScheduling,
        Rescheduling,
        QueueSnapshot,
        SchedulerExport,
        AuthoritySave,
        JournalSerialization,
        JournalDeltaBuild,
        JournalEncoding,
        JournalChecksum,
        JournalValidation,
        JournalFlush,
        DiagnosticOutput
    }

    /// <summary>How often a resident is simulated, by its distance to the nearest player.</summary>
    public enum ResidentSimulationTier
    {
        Full,
        Reduced,
        Abstract
    }

    /// <summary>Sweep over every resident each tick (uniform or tiered), or the event queue.</summary>
    public enum ResidentSchedulingMode
    {
        UniformV2,
        HierarchicalTwoTier,
        Queue
    }

    /// <summary>
    /// The outcome of a durable checkpoint. The host keeps it in an int and compares it as a byte.
    /// </summary>
    public enum PersistenceCheckpointStatus : byte
    {
        Pending,
        Durable,
        Failed
    }

    public enum PlayerTradeKind
    {
        Buy,
        Sell,
        Stock,
        Collect
    }

    public enum ActionScope
    {
        Resident,
        Town,
        Settlement
    }

    /// <summary>
    /// The side a market takes. Buy is the market buying (priced below the mid price), Sell the
    /// market selling; MarketBuys and MarketSells name the same two sides.
    /// </summary>
    public enum TradeSide
    {
        Buy,
        Sell,
        MarketBuys = Buy,
        MarketSells = Sell
    }

    /// <summary>Price multiplier per trade side, resource, trader and market settlement.</summary>
    public delegate double NegotiationFactor(TradeSide side, string resourceKey, Guid traderId, Guid marketSettlementId);

    /// <summary>Resolves the identifiers and functions a <see cref="Formula"/> names.</summary>
    public interface IFormulaContext
    {
        double Identifier(string name);
        /// <summary>Null when the function is unknown.</summary>
        double? Function(string name, string argument);
    }

    /// <summary>Residents per simulation tier and the work credit they hold.</summary>
    public sealed class PopulationMetrics
    {
        public int Full, Reduced, Abstract;
        public int WorkingResidents;
        public double OutstandingWorkSeconds, MaxOutstandingWorkSeconds;
    }

    /// <summary>
    /// The game world the simulation runs on. Searches answer through their callback, which may
    /// run on another thread; the world queues it into its inbox.
    /// </summary>
    public interface IWorldAdapter
    {
        /// <summary>The world clock in game hours.</summary>
        double GameHours { get; }
        /// <summary>Game hours per real second at normal speed; 0 turns work-credit banking off.</summary>
        double NormalHoursPerSecond { get; }
        /// <summary>The local solar hour (0 to 24) at a position.</summary>
        double LocalHour(Vec3 position);
        Vec3 ProjectToSurface(Vec3 position);
        void ClearFootprint(Vec3 center, double radius);
        void FindBuildingSite(Vec3 center, double radius, double maxDistance,
            List<(Vec3 Position, double Radius)> occupied, Action<Vec3?> done);
        /// <summary>Null or empty means there is no path.</summary>
        void FindPath(Vec3 from, Vec3 to, Action<IReadOnlyList<Vec3>> done);
        /// <summary>Null means no free node of those worksites lies within the radius.</summary>
        void FindResource(List<string> worksiteIds, Vec3 near, double radius,
            IReadOnlyCollection<string> reserved, Action<ResourceNode> done);
        void FindSettlementSite(List<Vec3> existingCenters, double minimumSpacing, Action<Vec3?> done);
        void FindSettlementSiteNear(Vec3 near, List<Vec3> existingCenters, double spacing,
            double searchRadius, Action<Vec3?> done);
    }

    /// <summary>
    /// An adapter whose world resources are harvested through the resource authority. Without it,
    /// residents cannot gather.
    /// </summary>
    public interface IResourceInteractionAdapter
    {
        void Harvest(ResourceHarvestRequest request, Action<ResourceHarvestResult> done);
    }
}
