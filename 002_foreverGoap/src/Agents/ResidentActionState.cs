/*
 * Holds the progress a resident keeps while gathering from a resource node or running a production
 * recipe, as plain mutable fields. Each class offers Copy, which builds a separate snapshot.
 * Nested nodes, harvest requests and results are copied through their own Copy methods rather than
 * shared by reference. ProduceActionState's dictionaries are rebuilt as new dictionaries with the
 * same case-insensitive key comparer.
 */
using System;
using System.Collections.Generic;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using Newtonsoft.Json;

namespace forever.Goap.Agents;

    public sealed class ResourceNode
    {
            public string Id = "";
            public string WorksiteKind = "";
            public Vec3 Position;
            public ResourceHarvestRequest? HarvestRequest;

            /// <summary>
            /// Builds a new node. A null HarvestRequest stays null; otherwise it is copied through
            /// its own Copy.
            /// </summary>
            public ResourceNode Copy() => new()
            {
                    Id = Id,
                    WorksiteKind = WorksiteKind,
                    Position = Position,
                    HarvestRequest = HarvestRequest?.Copy()
            };
    }

    public sealed class GatherActionState
    {
            public int SearchAttempt;
            public ResourceNode? Source;
            public string RecipeId = "";
            public double WorkSeconds;
            public string OutputKey = "";
            public int LocalQuantity;
            public ResourceHarvestRequest? Operation;
            public ResourceHarvestResult? Receipt;
            public bool Applied;

            /// <summary>
            /// Source, Operation and Receipt are each copied only when non-null. Counters, flags
            /// and strings are copied as they stand.
            /// </summary>
            public GatherActionState Copy() => new()
            {
                    SearchAttempt = SearchAttempt,
                    Source = Source?.Copy(),
                    RecipeId = RecipeId,
                    WorkSeconds = WorkSeconds,
                    OutputKey = OutputKey,
                    LocalQuantity = LocalQuantity,
                    Operation = Operation?.Copy(),
                    Receipt = Receipt?.Copy(),
                    Applied = Applied
            };
    }

    public sealed class ProduceActionState
    {
            public string RecipeId = "";
            public Guid SettlementId;
            public int CompletedCycles;
            public long OutputUnits;
            public bool CycleInputsConsumed;
            /// <summary>
            /// Input names compare without regard to case, so "Wood" and "wood" are one key.
            /// </summary>
            public Dictionary<string, int> CycleInputs = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, int> CycleInputQuality = new(StringComparer.OrdinalIgnoreCase);
            public int CycleQuality;
            public double CycleOutputFactor;
            public double CycleWorkSeconds;
            public bool CycleWorkStarted;
            /// <summary>
            /// Both output rolls start at -1 rather than 0, and Copy carries whatever value they
            /// hold across unchanged.
            /// </summary>
            public double CycleOutputRoll = -1;
            public int CycleOutputAmount;
            public double LastOutputRoll = -1;
            public int LastOutputAmount;
            public string DeferredInterruptReason = "";

            /// <summary>
            /// The two dictionaries are rebuilt rather than shared. The comparer is passed again so
            /// lookups in the copy stay case-insensitive.
            /// </summary>
            public ProduceActionState Copy() => new()
            {
                    RecipeId = RecipeId,
                    SettlementId = SettlementId,
                    CompletedCycles = CompletedCycles,
                    OutputUnits = OutputUnits,
                    CycleInputsConsumed = CycleInputsConsumed,
                    CycleInputs = new Dictionary<string, int>(CycleInputs, StringComparer.OrdinalIgnoreCase),
                    CycleInputQuality = new Dictionary<string, int>(CycleInputQuality, StringComparer.OrdinalIgnoreCase),
                    CycleQuality = CycleQuality,
                    CycleOutputFactor = CycleOutputFactor,
                    CycleWorkSeconds = CycleWorkSeconds,
                    CycleWorkStarted = CycleWorkStarted,
                    CycleOutputRoll = CycleOutputRoll,
                    CycleOutputAmount = CycleOutputAmount,
                    LastOutputRoll = LastOutputRoll,
                    LastOutputAmount = LastOutputAmount,
                    DeferredInterruptReason = DeferredInterruptReason
            };
    }
