namespace forever.Goap.Agents;

using forever.Goap.Planning;
using forever.Goap.Protocol;
using Newtonsoft.Json;

/// <summary>
/// The authoritative agent world: deterministic simulation over an adapter-provided world. Owns
/// settlements, residents, buildings, clear orders and plans. It has no Vintage dependency.
/// </summary>
public sealed partial class AgentWorld {
  /// <summary>Consults the construction boundary. Status delays only the named action.</summary>
  private PersistenceCheckpointStatus ResolveSingleCheckpoint(Guid residentId, out AgentWorldSnapshot? boundary) {
    boundary = null;
    // Without a checkpoint callback, construction never waits.
    if (PersistenceCheckpoint is null) return PersistenceCheckpointStatus.Durable;
    // Token 0 means no checkpoint is open, so issued tokens start at 1. While one is pending,
    // later calls from any resident reuse it, and the resident id stays the one that opened it.
    if (pendingCheckpointToken == 0) {
      pendingCheckpointToken = ++nextCheckpointToken;
      pendingCheckpointResidentId = residentId;
      SchedulerReadinessChanged(residentId);
    }
    // Copied before the try so the catch can still record it after the pending fields are cleared.
    long token = pendingCheckpointToken;
    try {
      // Captured at most once per logical checkpoint: each unresolved attempt needs the same
      // immutable retained-state hash.
      if (pendingCheckpointSnapshot is null) {
        using SimulationPerformance.Measurement snapshotSpan =
            Performance?.Measure(SimulationStage.Snapshot) ?? default;
        pendingCheckpointSnapshot = CaptureSnapshot(ReuseCheckpointRecords);
      }
      boundary = pendingCheckpointSnapshot;
      PersistenceCheckpointStatus status =
          PersistenceCheckpoint(token, pendingCheckpointSnapshot);
      // Pending keeps the token, resident and snapshot, so the next attempt reuses the same token
      // and state hash. Any other status closes this checkpoint, and the next call opens a fresh
      // one.
      if (status != PersistenceCheckpointStatus.Pending) {
        pendingCheckpointToken = 0;
        pendingCheckpointResidentId = Guid.Empty;
        pendingCheckpointSnapshot = null;
        LastResolvedCheckpointToken = token;
        LastResolvedCheckpointStatus = status;
        // PersistenceFaulted is only ever set here, never cleared.
        if (status == PersistenceCheckpointStatus.Failed) PersistenceFaulted = true;
      }
      return status;
    } catch (Exception ex) {
      Diagnostics?.Invoke("[GOAP] durable construction checkpoint failed: " + ex.Message);
      pendingCheckpointToken = 0;
      pendingCheckpointResidentId = Guid.Empty;
      pendingCheckpointSnapshot = null;
      LastResolvedCheckpointToken = token;
      LastResolvedCheckpointStatus = PersistenceCheckpointStatus.Failed;
      PersistenceFaulted = true;
      return PersistenceCheckpointStatus.Failed;
    }
  }

  private void Complete(Guid commandId, Guid actorId, string unitKey, CommandStatus status,
      string reason, string kind = "", string target = "") {
    // Persist last-command metadata (the same metadata the in-memory agent carried) so the HUD can
    // still show what each resident last did across a restart.
    if (residentById.TryGetValue(actorId, out Resident? metaResident)) {
      metaResident.LastCommand = commandId;
      metaResident.LastStatus = status;
      metaResident.LastReason = reason;
      // Terminal state is written for the resident's active command, or for a construct command
      // (kind compared case-insensitively) that is not already its last recorded command.
      if (metaResident.Record.SimulationState.ActiveCommandId == commandId ||
          (metaResident.Record.SimulationState.LastCommandId != commandId &&
           string.Equals(kind, "construct", StringComparison.OrdinalIgnoreCase))) {
        SetTerminalState(metaResident, commandId, unitKey, kind, target, status, reason);
      }
    }
    // Raised even when the actor is not a known resident.
    ResultReady?.Invoke(new ResultMessage {
      CommandId = commandId,
      ActorId = actorId,
      UnitKey = unitKey,
      Status = status,
      Reason = reason,
    });
  }

  private string FoundSettlement(IntentMessage intent) => BeginWorldPlacement(intent);

  /// <summary>A town name unique among living settlements (collisions get a numeral suffix).</summary>
  private string UniqueTownName() {
    HashSet<string> taken = new(settlements.Select(s => s.Record.Name), StringComparer.OrdinalIgnoreCase);
    string name = NameGenerator.Town(random);
    // Up to 32 rerolls for a fresh name before falling back to suffixes.
    for (int attempt = 0; attempt < 32 && taken.Contains(name); attempt++) {
      name = NameGenerator.Town(random);
    }

    string baseName = name;
    // Suffixes start at 2, so a taken name gets " 2", then " 3".
    for (int numeral = 2; taken.Contains(name); numeral++) name = $"{baseName} {numeral}";
    return name;
  }

  internal static bool IsCapital(SettlementRecord r) =>
    r.ArchetypeId.Length == 0 && r.AffiliatedSettlementId == Guid.Empty;

  private int CapitalCount() => settlements.Count(s => IsCapital(s.Record));

  private int PioneerCount() => settlements.Count - CapitalCount();

  public Guid CreateSettlement(CityKindDef kind, Vec3 site) =>
    CreateSettlement(kind, site, null);

  /// <summary>Founds a settlement. A donor settlement hands over up to half its stock of each
  /// start-kit resource. No donor (the bootstrap wave) starts from the strategy's initial resources;
  /// a pioneered settlement without a donor starts with an empty stock.</summary>
  private Guid CreateSettlement(CityKindDef kind, Vec3 site, Settlement? donor,
      ArchetypeDef? archetype = null, bool pioneered = false, string culture = "") {
    // A pioneered settlement with no donor skips every start-kit entry below, but it still counts
    // as bootstrapped and gets the settlement treasury.
    bool fromDonor = donor is not null || pioneered; // donor, or a local pooling pioneer
    StrategyDef strategy = catalog.Strategy(archetype is { StrategyId.Length: > 0 }
      ? archetype.StrategyId
      : kind.StrategyId);
    SettlementRecord origin = new();
    IReadOnlyDictionary<string, int> startKit = archetype?.StartKit ?? strategy.InitialResources;
    foreach ((string key, int initialAmount) in startKit) {
      int amount = initialAmount; int takenQuality = 0;
      if (donor is not null) {
        // Half, rounded down: a donor holding 7 gives at most 3. A donor holding 1 gives nothing,
        // and the key is skipped.
        amount = Math.Min(amount, StockLedger.Amount(donor.Record, key) / 2);
        if (amount <= 0) continue;
        takenQuality = StockLedger.Take(donor.Record, key, amount);
      } else if (fromDonor) continue;

      StockLedger.Add(origin, key, amount, takenQuality);
    }

    SettlementRecord record = new() {
      Id = Guid.NewGuid(),
      Name = UniqueTownName(),
      StrategyId = strategy.Id,
      CityWorksiteId = kind.WorksiteId,
      Center = adapter.ProjectToSurface(site),
      ColorRgba = kind.ColorRgba,
      FoundedHours = Hours,
      BootstrapSpawned = fromDonor ? strategy.InitialResidents : 0,
      Stock = origin.Stock,
      StockQuality = origin.StockQuality,
      Treasury = Economy.Enabled ? (fromDonor ? Economy.SettlementTreasury : Economy.CapitalTreasury) : 0,
      ArchetypeId = archetype?.Id ?? "",
      Culture = archetype is { Culture.Length: > 0 } ? archetype.Culture
        : culture.Length > 0 ? culture
        : donor is { Record.Culture.Length: > 0 } ? donor.Record.Culture : strategy.Culture,
      AffiliatedSettlementId = donor is not null && !string.Equals(archetype?.Affiliation, "none", StringComparison.OrdinalIgnoreCase)
        ? donor.Record.Id : Guid.Empty
    };
    Settlement settlement = new() { Record = record, Strategy = strategy };
    settlements.Add(settlement);
    settlementById[record.Id] = settlement;

    // Every settlement starts from one completed prospect site on the actual surface. Generation
    // clears collision in a slightly larger radius when it places the building.
    Building prospect = AddBuilding(settlement, new BuildingRecord {
      Id = Guid.NewGuid(),
      SettlementId = record.Id,
      WorksiteId = kind.WorksiteId,
      Position = record.Center,
      Completed = true,
    });
    adapter.ClearFootprint(record.Center, prospect.Radius + 2.0);

    Dirty = true;
    return record.Id;
  }

  private string SpawnBootstrapResident(IntentMessage intent) {
    if (!settlementById.TryGetValue(intent.ActorId, out Settlement? s)) return "unknown_settlement";
    if (s.Record.BootstrapSpawned >= s.Strategy.InitialResidents) return "bootstrap_complete";
    // Counted before the refugee check, so a refugee taken in also uses up one bootstrap slot.
    s.Record.BootstrapSpawned++;

    // A refugee from a crowded settlement is taken in before a newcomer is spawned.
    Settlement? crowded = settlements.Where(o => o != s &&
      options.PopulationCap > 0 && o.Residents.Count >= options.PopulationCap * catalog.Emigration.CrowdingFrom)
      .OrderByDescending(o => o.Residents.Count).FirstOrDefault();
    if (crowded is not null) {
      Resident? refugee = Emigrant(crowded, allowInterrupt: true);
      if (refugee is not null) {
        MoveResident(refugee, s);
        return "completed";
      }
    }

    // Ties go to Male, so 3 men and 3 women yield a man.
    Gender gender = s.Residents.Count(r => r.Record.Gender == Gender.Male) <=
        s.Residents.Count(r => r.Record.Gender == Gender.Female)
      ? Gender.Male
      : Gender.Female;
    // BornHours is set 480 hours before now.
    Guid resident = SpawnResident(s, gender, Offset(s.Record.Center, 6), Hours - 16 * 30); // settlers arrive as adults
    // Only newcomers get start coins. A refugee keeps its own.
    if (Economy.Enabled && residentById.TryGetValue(resident, out Resident? founder)) founder.Record.Coins = Economy.ResidentStartCoins;
    return "completed";
  }

  private Guid SpawnResident(Settlement? s, Gender gender, Vec3 position, double bornHours) {
    ResidentRecord record = new() {
      Id = Guid.NewGuid(),
      SettlementId = s?.Record.Id ?? Guid.Empty,
      Name = NameGenerator.Person(random, gender),
      Gender = gender,
      Position = adapter.ProjectToSurface(position),
      BornHours = bornHours,
      Hunger = 0.2f,
      Energy = 0.9f,
    };
    AddResident(s, record);
    homesDirty = true;
    Dirty = true;
    return record.Id;
  }

  private string AssignJob(IntentMessage intent) {
    if (!settlementById.TryGetValue(intent.ActorId, out Settlement? settlement)) return "unknown_settlement";
    if (!catalog.Jobs.ContainsKey(intent.Target)) return "unknown_job";

    // OrderBy is stable, so among idle candidates roster order decides.
    Resident? candidate = settlement.Residents.Where(r => CanWork(r) && r.Record.JobId.Length == 0)
      .OrderBy(r => r.Task is null ? 0 : 1)
      .FirstOrDefault(); // prefer an idle resident
    if (candidate is null) return "no_candidate";

    candidate.Record.JobId = intent.Target;
    return "completed";
  }

  private string ReleaseJob(IntentMessage intent) {
    if (!settlementById.TryGetValue(intent.ActorId, out Settlement? settlement)) return "unknown_settlement";
    Resident? worker = settlement.Residents.Where(r =>
        string.Equals(r.Record.JobId, intent.Target, StringComparison.OrdinalIgnoreCase))
      .OrderBy(r => r.Task is null ? 0 : 1).FirstOrDefault();
    if (worker is null) return "no_worker";

    worker.Record.JobId = "";
    return "completed";
  }

  private string SetOrder(IntentMessage intent) {
    if (!settlementById.TryGetValue(intent.ActorId, out Settlement? settlement)) return "unknown_settlement";
    if (intent.Target.Length == 0) return "missing_resource";
    // A zero or negative amount removes the order.
    if (intent.Amount <= 0) settlement.Record.Orders.Remove(intent.Target);
    else settlement.Record.Orders[intent.Target] = intent.Amount;
    return "completed";
  }
  private string PlaceBuilding(IntentMessage intent) => BeginWorldPlacement(intent);

  /// <summary>Applies one world-side construction mutation. The target is
  /// building-id>modifier or worksite/blueprint id. New construction consumes the
  /// blueprint cost from settlement stock; the modifier path is kept for data-driven room upgrades.
  /// </summary>
  private string Upgrade(IntentMessage intent) {
    if (!settlementById.TryGetValue(intent.ActorId, out Settlement? s)) return "unknown_settlement";
    string[] parts = intent.Target.Split('>');
    if (parts.Length != 2 || !Guid.TryParse(parts[0], out Guid bid)) return "bad_target";
    if (!buildingById.TryGetValue(bid, out Building? b) || !s.Buildings.Contains(b)) return "unknown_building";
    if (!b.Record.Completed) return "not_completed";
    string choice = parts[1];

    // 1) A room upgrade modifier (data-driven, workers needed).
    if (catalog.Modifiers.TryGetValue(choice, out ModifierDef? mod)) {
      if (!mod.AppliesTo(b.Def)) return "not_applicable";
      PruneModifiers(b);
      if (b.Record.Modifiers.ContainsKey(mod.Id)) return "already_active";
      // The check sums every stock key matching the selector. Taking one unit per step lets each
      // unit come from whichever matching stock PickStock picks.
      if (!mod.Cost.All(c => s.Record.Stock.Where(x => catalog.Matches(c, x.Key)).Sum(x => x.Value) >= c.Amount)) return "missing_materials";
      foreach (ResourceSelector c in mod.Cost) for (int n = 0; n < c.Amount; n++) TakeStock(s, PickStock(s, c), 1);
      // Stores an absolute expiry hour. 0 means permanent, because pruning only drops values above
      // 0.
      b.Record.Modifiers[mod.Id] = mod.DurationHours > 0 ? Hours + mod.DurationHours : 0;
      Dirty = true;
      return "completed";
    }

    // 2) Construction: begin the target blueprint after surface placement resolved. Cost can be
    // paid from several deliveries spread over time.
    if (!string.Equals(b.Def.UpgradeTo, choice, StringComparison.OrdinalIgnoreCase)) return "unknown_upgrade";
    if (!catalog.Worksites.TryGetValue(b.Def.UpgradeTo, out WorksiteDef? target) ||
        !catalog.Blueprints.TryGetValue(target.Id, out BlueprintDef? targetBlueprint))
      return "unknown_blueprint";
    // Only one unfinished building per settlement at a time.
    if (s.Buildings.Any(a => !a.Record.Completed)) return "busy";

    // The current blueprint's keyed costs count as already delivered toward the new one. Old cost
    // 10 of a key and new cost 15 of the same key gives Delivered 10 and leaves the building
    // unfinished. Keyless selectors are never credited.
    Dictionary<string, int> reserves = new(StringComparer.OrdinalIgnoreCase);
    if (b.Blueprint is not null) {
      foreach (ResourceSelector originalCost in b.Blueprint.Costs.Where(cost => cost.Key.Length > 0)) {
        reserves[originalCost.Key] = (reserves.TryGetValue(originalCost.Key, out int held) ? held : 0) + originalCost.Amount;
      }
    }

    int[] consumed = new int[targetBlueprint.Costs.Count];
    for (int costIndex = 0; costIndex < consumed.Length; costIndex++) {
      ResourceSelector cost = targetBlueprint.Costs[costIndex];
      if (cost.Key.Length != 0 && reserves.TryGetValue(cost.Key, out int available)) {
        consumed[costIndex] = Math.Min(cost.Amount, available);
        reserves[cost.Key] = available - consumed[costIndex];
      }
    }

    b.Record.WorksiteId = target.Id; // identity transition; footprint and facilities update now
    // With an empty cost list All is true, so the building completes at once.
    b.Record.Completed = targetBlueprint.Costs.Select((cost, index) => consumed[index] >= cost.Amount).All(paid => paid);
    b.Record.Delivered = consumed;
    b.Record.Revision++;
    b.Def = target;
    b.Blueprint = targetBlueprint;
    b.Radius = FootprintRadius(target);
    // Copied to a list so keys can be removed while iterating. Modifiers that are unknown or no
    // longer apply to the new worksite are dropped.
    foreach (string modifierId in b.Record.Modifiers.Keys.ToList()) {
      if (!catalog.Modifiers.TryGetValue(modifierId, out ModifierDef? modifier) || !modifier.AppliesTo(target)) b.Record.Modifiers.Remove(modifierId);
    }
    homesDirty = true; // capacity changed
    adapter.ClearFootprint(b.Record.Position, b.Radius + 1.0);
    Dirty = true;
    return "completed";
  }

  /// <summary>A building's combined production effect (only live modifiers); pure facility levels.</summary>
  private ProductionEffect EffectOf(Building building) {
    // With no modifiers there is nothing to prune.
    if (building.Record.Modifiers.Count == 0) return ProductionEffect.None;

    PruneModifiers(building);
    return catalog.Effect(building.Def, building.Record.Modifiers.Keys);
  }

  /// <summary>Drops timed room modifiers that have run out, so the bonus and the mood stop.</summary>
  private void PruneModifiers(Building building) {
    // Copied to a list so entries can be removed while iterating. An expiry equal to the current
    // hour counts as expired.
    foreach (KeyValuePair<string, double> m in building.Record.Modifiers
      .Where(m => m.Value > 0 && m.Value <= Hours).ToList()) {
      building.Record.Modifiers.Remove(m.Key);
      Dirty = true;
    }
  }

  /// <summary>Live (non-expired) modifier ids on a building, for tooltips and the HUD.</summary>
  public IReadOnlyCollection<string> ModifiersOf(Guid buildingId) =>
    buildingById.TryGetValue(buildingId, out Building? building)
      ? building.Record.Modifiers.Keys.ToList()
      : Array.Empty<string>();

  private string Reproduce(IntentMessage intent) {
    if (!settlementById.TryGetValue(intent.ActorId, out Settlement? s)) return "unknown_settlement";
    Resident? married = s.Residents.FirstOrDefault(r => r.Record.Gender == Gender.Male && !IsChild(r)
      && r.Record.HomeId != Guid.Empty && residentById.TryGetValue(r.Record.PartnerId, out Resident? partner)
      && !IsChild(partner) && partner.Record.PartnerId == r.Record.Id && partner.Record.Gender != r.Record.Gender && partner.Record.HomeId == r.Record.HomeId);
    if (married is null) return "no_couple";
    // Checked after the couple search, so a town without a couple reports no_couple even when
    // full.
    if (options.PopulationCap > 0 && s.Residents.Count >= options.PopulationCap) return "population_cap";

    double chance = s.Strategy.NightGrowthChance;
    RecipeDef? reproduction = catalog.Recipes.FirstOrDefault(r => r.IsReproduction);
    // A reproduction recipe's chance replaces the strategy's. A chance of 0.3 succeeds about 30%
    // of the time.
    if (reproduction is not null) chance = reproduction.SuccessChance;
    if (random.NextDouble() > chance) return "failed:no_luck";

    // Recorded only on success.
    s.Record.LastGrowthHours = Hours;
    Vec3 homePosition = buildingById.TryGetValue(married.Record.HomeId, out Building? home) ? home.Record.Position : s.Record.Center;
    SpawnResident(s, random.NextDouble() < 0.5 ? Gender.Male : Gender.Female, Offset(homePosition, 3), Hours);
    return "completed";
  }

  /// <summary>Relocates a resident of a town stuck above its population cap to a town with room: the
  /// player's hand to cross-strategy emigration's spontaneous one.</summary>
  private string Migrate(IntentMessage intent) {
    string[] parts = intent.Target.Split('>');
    if (parts.Length != 2 || !Guid.TryParse(parts[0], out Guid from) || !Guid.TryParse(parts[1], out Guid to))
      return "bad_target";
    if (!settlementById.TryGetValue(from, out Settlement? source) || !settlementById.TryGetValue(to, out Settlement? target)
        || source == target) return "unknown_settlement";

    // A cap of 0 disables migration entirely.
    if (options.PopulationCap <= 0 || source.Residents.Count < options.PopulationCap) return "not_crowded";
    // Integer arithmetic: with cap 10, 30 / 4 = 7, so the target needs fewer than 7 residents.
    if (target.Residents.Count >= options.PopulationCap * 3 / 4) return "target_crowded";
    Resident? emigrant = Emigrant(source);
    if (emigrant is null) return "no_emigrant";

    // A partner goes along only if living in the source town. Refusal is checked for a group of
    // one or two.
    Resident? partner = residentById.TryGetValue(emigrant.Record.PartnerId, out Resident? linked)
      && linked.Settlement == source ? linked : null;
    string refusal = ImmigrationRefusal(target, source.Record.Culture, source.Record.Id, partner is null ? 1 : 2);
    if (refusal.Length > 0) { ImmigrationsRefused++; return refusal; }
    RecordArrival(target);
    MoveResident(emigrant, target);
    if (partner is not null) MoveResident(partner, target);
    Diagnostics?.Invoke($"[GOAP] {emigrant.Record.Name}{(partner is null ? "" : " and " + partner.Record.Name)} moved from {source.Record.Name} to {target.Record.Name} (town full)");
    return "completed";
  }

  public int PioneerSettlementsFounded { get; private set; }

  /// <summary>A settlement under emigration pressure sends a resident (with a partner living in the
  /// same town) on a journey to found a new settlement, if travelling groups and town age allow.</summary>
  private string Pioneer(IntentMessage intent) {
    // The settlement comes from Target, not ActorId.
    if (!Guid.TryParse(intent.Target, out Guid id) || !settlementById.TryGetValue(id, out Settlement? s)) return "unknown_settlement";
    EmigrationDef em = catalog.Emigration;
    // MaxTravellingGroups 0 disables pioneering.
    if (em.MaxTravellingGroups <= 0 || TravellingGroups() >= em.MaxTravellingGroups) return "max_travellers";
    // MinTownAgeDays is converted to hours.
    if (Hours - s.Record.FoundedHours < em.MinTownAgeDays * 24.0) return "town_too_young";
    if (EmigrationPressure(s) < em.Threshold) return "no_pressure";
    Resident? pioneer = Emigrant(s, allowInterrupt: true);
    if (pioneer is null) return "no_emigrant";
    Resident? partner = residentById.TryGetValue(pioneer.Record.PartnerId, out Resident? p) && p.Settlement == s ? p : null;
    StartJourney(pioneer, partner, s, null);
    return "completed";
  }

  /// <summary>Pressure to move on, from the town's size against the population cap and its adults
  /// without a home or a job (returning residents count as homeless, jobless adults).</summary>
  private double EmigrationPressure(Settlement s, int returning = 0) {
    // Returning residents count as adults with no home and no job. The total passed on also
    // includes children.
    int adults = returning, noHome = returning, idle = returning;
    foreach (Resident r in s.Residents) {
      if (IsChild(r)) continue;
      adults++;
      if (r.Record.HomeId == Guid.Empty) noHome++;
      if (r.Record.JobId.Length == 0) idle++;
    }
    return catalog.Emigration.Pressure(s.Residents.Count + returning, options.PopulationCap, adults, noHome, idle);
  }

  private ArchetypeDef? ChooseArchetype(int donorResidents, int adults) {
    var qualified = catalog.Archetypes.Where(a => a.MinAdults <= adults && donorResidents >= a.MinDonorResidents).ToList();
    if (qualified.Count == 0) return null;
    // Weighted pick: weights 1 and 3 give a roll in [0,4), and a roll below 1 picks the first
    // archetype.
    double roll = random.NextDouble() * qualified.Sum(a => a.Weight);
    foreach (ArchetypeDef a in qualified) {
      roll -= a.Weight;
      if (roll < 0.0) return a;
    }
    // Reached only when rounding or zero weights never take the roll below 0.
    return qualified[^1];
  }

  /// <summary>Ends whatever the resident (and anyone approaching it) was doing, unless a harvest
  /// outcome or a committed production cycle is still unresolved.</summary>
  private void Interrupt(Resident r, string reason) {
    // An unapplied harvest defers the whole interruption, including cancelling anyone approaching.
    if (r.Record.SimulationState.Gather?.Operation is not null && !r.Record.SimulationState.Gather.Applied) {
      Diagnostics?.Invoke($"[GOAP] interruption deferred until harvest outcome is reconciled: resident={r.Record.Id:D} reason={reason}");
      return;
    }
    if (r.Task?.Kind == "produce" && (r.Record.SimulationState.Produce?.CycleInputsConsumed ?? false)) {
      // A task can conclude a committed cycle and then await its asynchronous outcome. Cancellation
      // must not snapshot the transient in-flight buffer in that gap.
      ProduceActionState state = r.Record.SimulationState.Produce!;
      // Only the first deferred reason is kept.
      if (string.IsNullOrEmpty(state.DeferredInterruptReason)) { state.DeferredInterruptReason = reason; Dirty = true; }
      Diagnostics?.Invoke($"[GOAP] interruption deferred until the committed production cycle is output: resident={r.Record.Id:D} reason={reason}");
      return;
    }
    // Iterates a copy, so finishing tasks can change SocialApproaches without breaking the loop.
    foreach (Resident approaching in r.SocialApproaches.ToList()) {
      TaskRun? approach = approaching.Task;
      if (approach is null) continue;
      approach.FailReason = reason;
      FinishTask(approaching, approach);
    }
    // Sleep is cleared even when there is no task to end.
    r.Sleeping = false;
    if (r.Task is null) return;
    r.Task.FailReason = reason;
    r.Task.Current = null;
    FinishTask(r, r.Task);
  }

  /// <summary>Picks the resident a settlement can best spare: idle, jobless, homeless and single
  /// residents first, then the most skilled for the town's roles.</summary>
  private Resident? Emigrant(Settlement from, bool allowInterrupt = false) {
    Dictionary<string, int> roles = from.Residents.Where(r => r.Record.JobId.Length > 0)
      .GroupBy(r => r.Record.JobId).ToDictionary(g => g.Key, g => g.Count());
    // && binds tighter than ||, so a resident qualifies either as a clock-local core resident
    // outside protected civic service when allowInterrupt is set, or as one whose migration
    // decision is safe and who is not in a committed produce cycle. Without allowInterrupt only
    // the second branch can admit anyone.
    Resident? result = from.Residents.Where(r => ClockLocalCore(r) && !InProtectedCivicService(r) && allowInterrupt || MigrationDecisionIsSafe(r) && !InCommittedProduceCycle(r))
      .OrderBy(r => r.Task is null ? 0 : 1)
      .ThenBy(r => r.Record.JobId.Length == 0 ? 0 : 1)
      .ThenBy(r => r.Record.HomeId == Guid.Empty ? 0 : 1)
      .ThenBy(r => r.Record.PartnerId == Guid.Empty ? 0 : 1)
      .ThenByDescending(r => Skill(r, roles)).FirstOrDefault();
    return result;
  }

  private static bool InCommittedProduceCycle(Resident r) =>
    r.Task?.Kind == "produce" && (r.Record.SimulationState.Produce?.CycleInputsConsumed ?? false);

  private void MoveResident(Resident r, Settlement to) {
    // Only a produce task is interrupted, and only when the settlement actually changes. Interrupt
    // may itself defer.
    if (r.Task?.Kind == "produce" && r.Settlement != to) Interrupt(r, "emigrated");

    // Settlement can be null, since residents may be spawned without one.
    r.Settlement?.Residents.Remove(r);
    r.Settlement = to;
    to.Residents.Add(r);
    r.Record.SettlementId = to.Record.Id;
    // Home and job are tied to the old town, so both are cleared.
    r.Record.HomeId = Guid.Empty;
    r.Record.JobId = "";
    r.Goal = "migrate:" + to.Record.Name;
    SchedulerDecisionChanged(r);
    homesDirty = true;
    Dirty = true;
  }
}
