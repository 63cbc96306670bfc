/*
 * Runs two resident activities as resumable step routines: market trips between settlements and
 * emigration journeys that end in joining, founding, returning home or wandering. Start methods
 * check the request and return an empty string on success or a reason code on refusal, and only on
 * success do they hand back a routine. Each routine is a chain of phases keyed on the stored
 * current action. A phase records the next action before yielding a checkpoint, so a resumed
 * routine skips the phases already done. Trade volume builds symmetric trade ties that can make
 * two settlements allied, and alliance, conflict and refusal rules decide both which markets may
 * be used and which settlements accept migrants.
 */
namespace forever.Goap.Agents {
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap.Protocol;

public sealed partial class AgentWorld {
    /// <summary>
    /// Returns "" with a routine, or a reason code with a null routine. The attend path is for
    /// merchants staffing their own market. Any other kind needs empty hands and a target
    /// "marketId|sellKey|buyKey" naming another settlement's market.
    /// </summary>
    string StartMarketTask(Resident r, IntentMessage intent, TaskRun task,
        out IEnumerator<Step> routine) {
      routine = null;
      if (!Economy.Enabled) return "economy_disabled";
      if (r.Settlement == null) return "no_settlement";
      if (intent.Kind == "attend_market") {
        if (!IsMerchant(r)) return "wrong_job";
        var own = MarketOf(r.Settlement);
        if (own == null) return "no_market";
        task.SiteId = own.Record.Id;
        routine = AttendMarketRoutine(r, own);
        return "";
      }
      // Carrying anything blocks a trip, because the routine uses the carry slot for both the
      // goods it sells and the goods it buys.
      if (r.Record.CarryAmount > 0) return "hands_full";
      var dest = intent.Target.Split('|');
      if (dest.Length != 3 || !Guid.TryParse(dest[0], out var marketId) ||
          marketId == r.Settlement.Record.Id) return "unknown_market";
      var market = VenueById(marketId);
      if (market == null)
        return settlementById.ContainsKey(marketId) ? "no_market" : "unknown_market";
      var site = market.Site;
      if (market.Settlement != null &&
          Hostile(r.Settlement.Record.Id, market.Settlement.Record.Id))
        return "hostile_market";
      if (Vec3.Distance(r.Settlement.Record.Center, site.Record.Position) >
          Economy.MaxTripDistance) return "too_far";
      var sell = dest[1].Trim();
      var buy = dest[2].Trim();
      // Selling is dropped when home stock is at or below the keep level. With KeepStock 10, stock
      // 12 keeps the sale and stock 10 drops it.
      if (sell.Length > 0 &&
          StockLedger.Amount(r.Settlement.Record, sell) <= Economy.KeepStock)
        sell = "";
      // Buying is dropped only when nothing will be sold to raise coins and the purse is empty.
      if (buy.Length > 0 && sell.Length == 0 && r.Record.Coins <= 0) buy = "";
      if (sell.Length == 0 && buy.Length == 0) return "nothing_to_trade";
      task.SiteId = site.Record.Id;
      // The residence action selects and authorises the trip; MarketVenue executes
      // it.  A village therefore never becomes its own hidden market.
      r.Record.SimulationState.Market = new MarketActionState {
        VenueId = market.Id,
        Sell = sell,
        Buy = buy,
        Amount = Math.Max(1, intent.Amount)
      };
      // An intent amount of zero or less is treated as one unit, both here and in the stored state
      // above.
      routine = TradeRoutine(r, market, sell, buy,
          Math.Max(1, intent.Amount));
      return "";
    }
    IEnumerator<Step> AttendMarketRoutine(Resident r, Building stall) {
      // A routine resumed after the "attending" checkpoint skips the walk and goes straight to
      // waiting.
      if (r.Record.SimulationState.CurrentAction != "attending") {
        yield return MoveTo(stall.Record.Position, stall.Radius + 1.5);
        SetCurrentTaskState(r, r.Task, "attending", r.Record.SimulationState.Goal);
        yield return new CheckpointStep();
      }
      // Trading continues until the stall's local hour leaves work hours, hunger reaches 0.75 or
      // energy falls to 0.15.
      yield return new UntilStep {
        Activity = "trading",
        Condition = () => !SimTime.IsWorkHour(adapter.LocalHour(stall.Record.Position)) ||
          r.Record.Hunger >= 0.75f || r.Record.Energy <= 0.15f
      };
    }
    /// <summary>
    /// Phases run prepare, withdrawn, dealing, return, then storing or stored. The home settlement
    /// and the market progress object are captured once, and a failure noted while dealing is only
    /// raised after any goods are back in storage.
    /// </summary>
    IEnumerator<Step> TradeRoutine(Resident r, MarketVenue market,
        string sell, string buy, int amount) {
      var home = r.Settlement;
      var site = market.Site;
      var state = r.Record.SimulationState;
      var progress = state.Market;
      if (state.CurrentAction == "market_prepare") {
        if (sell.Length > 0) {
          var withdrawAt = StoragePoint(home, r.Record.Position);
          yield return MoveTo(withdrawAt.Item1, withdrawAt.Item2);
          // Takes the smallest of request, carry limit, stack size and stock above the keep level.
          // Amount 5, MaxCarry 8, stack 20, stock 14 and KeepStock 10 give 4.
          var carry = Math.Min(Math.Min(amount, Economy.MaxCarry),
              Math.Min(catalog.StackSize(sell),
                  StockLedger.Amount(home.Record, sell) - Economy.KeepStock));
          if (carry > 0) {
            r.Record.CarryQuality = TakeStock(home, sell, carry);
            r.Record.CarryKey = sell;
            r.Record.CarryAmount = carry;
          } else if (buy.Length == 0) {
            Fail(r, "out_of_stock");
            yield break;
          }
        }
        SetCurrentTaskState(r, r.Task, "market_withdrawn", state.Goal);
        yield return new CheckpointStep();
      }
      if (state.CurrentAction == "market_withdrawn") {
        if (sell.Length > 0) yield return new WorkStep { Seconds = 3, Activity = "withdrawing" };
        yield return MoveTo(site.Record.Position, site.Radius + 1.5);
        SetCurrentTaskState(r, r.Task, "market_dealing", state.Goal);
        yield return new CheckpointStep();
      }
      if (state.CurrentAction == "market_dealing") {
        yield return new WorkStep { Seconds = 10, Activity = "trading" };
        // Dynastic politics can turn a chosen market hostile mid-journey; refuse the
        // deal and head home rather than trade with an enemy dynasty.
        bool hostile = market.Settlement != null &&
            Hostile(home.Record.Id, market.Settlement.Record.Id);
        // The venue is checked again on arrival, because its settlement or building may have gone
        // while the resident walked.
        bool open = StillVenue(market) && VenueOpen(market);
        int traded = open && !hostile ? Deal(r, market,
            sell, buy) : 0;
        // Zero units traded records a reason without failing yet. Hostility takes precedence over
        // a closed market.
        if (traded == 0) progress.Failure = hostile ? "hostile_market"
            : open ? "no_deal" : "market_closed";
        SetCurrentTaskState(r, r.Task, "market_return", state.Goal);
        yield return new CheckpointStep();
      }
      if (state.CurrentAction == "market_return") {
        // Whatever is still in hand gets stored, whether unsold goods or goods just bought. Empty
        // hands skip straight to "market_stored".
        if (r.Record.CarryAmount > 0 && r.Settlement != null) {
          var goodsAt = StoragePoint(r.Settlement, r.Record.Position);
          yield return MoveTo(goodsAt.Item1, goodsAt.Item2);
          SetCurrentTaskState(r, r.Task, "market_storing", state.Goal);
          yield return new CheckpointStep();
        } else {
          SetCurrentTaskState(r, r.Task, "market_stored", state.Goal);
          yield return new CheckpointStep();
        }
      }
      if (state.CurrentAction == "market_storing") {
        yield return new WorkStep { Seconds = 3, Activity = "storing" };
        StockLedger.Add(home.Record, r.Record.CarryKey, r.Record.CarryAmount,
            r.Record.CarryQuality);
        // Goods brought home count against the settlement's open orders for that key.
        ReduceOrder(home, r.Record.CarryKey, r.Record.CarryAmount);
        r.Record.CarryAmount = 0;
        r.Record.CarryKey = "";
        r.Record.CarryQuality = 0;
        SetCurrentTaskState(r, r.Task, "market_stored", state.Goal);
        yield return new CheckpointStep();
      }
      if (progress.Failure.Length > 0) Fail(r, progress.Failure);
    }
    /// <summary>
    /// A venue with no settlement stays valid only while its site is still a player market.
    /// Otherwise the settlement must still exist and still own the site.
    /// </summary>
    bool StillVenue(MarketVenue venue) => venue.Settlement == null
        ? IsPlayerMarket(venue.Site)
        : settlementById.ContainsKey(venue.Settlement.Record.Id) &&
          venue.Settlement.Buildings.Contains(venue.Site);
    /// <summary>
    /// Sells first and then buys, one unit at a time, with a fresh quote for each unit so prices
    /// can shift as stock and till change. Returns the total units moved in both directions.
    /// </summary>
    int Deal(Resident r, MarketVenue market, string sell, string buy) {
      int traded = 0;
      if (sell.Length > 0 && r.Record.CarryAmount > 0 &&
          string.Equals(r.Record.CarryKey, sell, StringComparison.OrdinalIgnoreCase)) {
        while (r.Record.CarryAmount > 0) {
          var price = Quote(market, TradeSide.MarketBuys, sell, r.Record.CarryQuality, r.Record.Id);
          // Selling stops as soon as the market's till cannot pay the next quote, and the unsold
          // units stay in hand.
          if (market.Till < price) break;
          market.Till -= price;
          r.Record.Coins += price;
          StockLedger.Add(market.Stock, market.Quality, sell, 1, r.Record.CarryQuality);
          if (market.Settlement != null) ReduceOrder(market.Settlement, sell, 1);
          r.Record.CarryAmount--;
          traded++;
        }
        if (r.Record.CarryAmount <= 0) {
          r.Record.CarryKey = ""; r.Record.CarryQuality = 0;
        }
      }
      // Buying needs empty hands, so a partial sale leaves no room to buy.
      if (buy.Length > 0 && r.Record.CarryAmount == 0) {
        var item = PickStock(market.Stock, buy);
        var wanted = item == null ? 0 : Math.Min(Economy.MaxCarry, catalog.StackSize(item));
        var bought = 0;
        var quality = 0;
        // Buying stops at the carry or stack limit, when stock falls to the market's reserve, or
        // when coins run out.
        while (item != null && bought < wanted &&
            StockLedger.Amount(market.Stock, item) > Reserve(market)) {
          var itemQuality = StockLedger.AverageQuality(market.Stock, market.Quality, item);
          var price = Quote(market, TradeSide.MarketSells, item, itemQuality, r.Record.Id);
          if (r.Record.Coins < price) break;
          r.Record.Coins -= price;
          market.Till += price;
          quality += StockLedger.Take(market.Stock, market.Quality, item, 1);
          bought++;
        }
        if (bought > 0) {
          r.Record.CarryKey = item;
          r.Record.CarryAmount = bought;
          // The carried quality is the average of the units taken, rounded half away from zero.
          // Qualities 3 and 4 give 3.5, which becomes 4.
          r.Record.CarryQuality = (int)Math.Round((double)quality / bought,
              MidpointRounding.AwayFromZero);
          traded += bought;
        }
      }
      if (traded > 0) {
        TradedUnits += traded;
        Dirty = true;
        // Ties are built only between two settlements, so player markets add none.
        if (market.Settlement != null && r.Settlement != null)
          AddTradeTie(r.Settlement, market.Settlement, traded);
      }
      return traded;
    }
    /// <summary>
    /// These counters only ever increase within this file and serve as running statistics.
    /// </summary>
    public int JourneysStarted { get; private set; }
    public int JourneysJoined { get; private set; }
    public int JourneysFounded { get; private set; }
    public int ImmigrationsRefused { get; private set; }
    // The tracked conflict between two settlements (0 when they've never clashed).
    public double Conflict(Guid a, Guid b) => settlementById.TryGetValue(a, out var s) &&
        s.Record.Conflicts.TryGetValue(b.ToString("N"), out var key)
        ? key / 10.0 : 0;
    public int AlliancesFormed { get; private set; }
    // Accumulated trade history between two dynasties — the
    // alliance-by-trade signal (0 when they've never exchanged goods).
    public double TradeTie(Guid a, Guid b) => settlementById.TryGetValue(a, out var s) &&
        s.Record.TradeTies.TryGetValue(b.ToString("N"), out var key)
        ? key / 10.0 : 0;
    // Two settlements are allied when their cultures are friendly, or when enough
    // trade ties them together while their conflict stays under the refusal limit.
    public bool Allied(Guid a, Guid b) =>
        a != b && settlementById.TryGetValue(a, out var x) &&
        settlementById.TryGetValue(b, out var y) &&
        (catalog.Society.Friendly(x.Record.Culture, y.Record.Culture) ||
         TradeAllied(a, b));
    /// <summary>
    /// Trade alliance is disabled when AllianceAbove is zero or less. Otherwise it needs enough tie
    /// while conflict stays at or under the refusal limit.
    /// </summary>
    bool TradeAllied(Guid a, Guid b) {
      var d = catalog.Society.Diplomacy;
      return d.AllianceAbove > 0 && TradeTie(a, b) >= d.AllianceAbove &&
        Conflict(a, b) <= d.RefuseAbove;
    }
    // Hostile when not allied and the conflict exceeds the refusal limit.
    bool Hostile(Guid a, Guid b) => !Allied(a, b) &&
        Conflict(a, b) > catalog.Society.Diplomacy.RefuseAbove;
    /// <summary>
    /// Writes the same value to both records, each keyed by the other's id, taken from a's side and
    /// capped at MaxTie. A stored 25 plus 3 units at 0.5 per unit gives 4.0, stored as 40.
    /// </summary>
    void AddTradeTie(Settlement a, Settlement b, int units) {
      var d = catalog.Society.Diplomacy;
      if (ReferenceEquals(a, b) || units <= 0 || d.TiePerUnit <= 0) return;
      var before = TradeAllied(a.Record.Id, b.Record.Id);
      var forward = a.Record.Id.ToString("N");
      var backward = b.Record.Id.ToString("N");
      a.Record.TradeTies.TryGetValue(backward, out var key);
      var updated = (int)Math.Round(
          Math.Min(d.MaxTie, key / 10.0 + units * d.TiePerUnit) * 10.0);
      // A tie already at the cap leaves the value unchanged, so nothing is marked dirty or
      // reported.
      if (updated == key) return;
      a.Record.TradeTies[backward] = updated;
      b.Record.TradeTies[forward] = updated;
      Dirty = true;
      ReportAlliance(a, b, before);
    }
    /// <summary>
    /// Reports only a change of trade-alliance status. Both formed and ended alliances are logged,
    /// but only formations are counted.
    /// </summary>
    void ReportAlliance(Settlement a, Settlement b, bool before) {
      var after = TradeAllied(a.Record.Id, b.Record.Id);
      if (before == after) return;
      if (after) AlliancesFormed++;
      Diagnostics?.Invoke($"[GOAP] trade alliance {a.Record.Name} <> {b.Record.Name}: {(after ? "formed" : "ended")} (ties {TradeTie(a.Record.Id, b.Record.Id):0.0})");
    }
    /// <summary>
    /// Counts travel leaders only, so a leader with a follower counts as one group.
    /// </summary>
    int TravellingGroups() => independents.Count(r => r.Record.Travel is { Leader: true });
    ArchetypeDef Archetype(string id) => catalog.Archetypes.FirstOrDefault(a =>
        string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
    // Spare housing and open jobs make a settlement attractive to migrants;
    // spare housing also feeds the society's immigration refusal.
    int FreeBeds(Settlement s) => s.Buildings.Where(b => b.Record.Completed && IsHouse(b.Def)).Sum(Capacity)
        - s.Residents.Count(r => r.Record.HomeId != Guid.Empty);
    /// <summary>
    /// The city worksite building is not counted as a job. The result is clamped at zero.
    /// </summary>
    int OpenJobs(Settlement s) => Math.Max(0, s.Buildings.Count(b => b.Record.Completed && !IsHouse(b.Def) &&
        b.Record.WorksiteId != s.Record.CityWorksiteId) - s.Residents.Count(r => r.Record.JobId.Length > 0));
    /// <summary>
    /// Returns "" to admit or a reason code. Order matters: the population cap applies even to
    /// friendly cultures, and friendship or trade alliance bypasses the conflict, static and quota
    /// checks. An empty source id skips the trade and conflict checks.
    /// </summary>
    string ImmigrationRefusal(Settlement to, string culture, Guid fromId, int people) {
      // With a cap of 50, 49 residents and a party of 2, the settlement is "target_full".
      if (options.PopulationCap > 0 && to.Residents.Count + people > options.PopulationCap)
        return "target_full";
      var society = catalog.Society;
      if (society.Friendly(to.Record.Culture, culture)) return "";
      if (fromId != Guid.Empty && TradeAllied(to.Record.Id, fromId)) return "";
      if (fromId != Guid.Empty && Conflict(to.Record.Id, fromId) > society.Diplomacy.RefuseAbove)
        return "conflict";
      var refusal = society.StaticRefusal(to.Record.Culture, to.Record.StrategyId,
          to.Residents.Count, FreeBeds(to), culture);
      if (refusal.Length > 0) return refusal;
      if (ArrivalsToday(to) >= society.MaxPerDay(to.Record.Culture, to.Record.StrategyId))
        return "immigration_quota";
      return "";
    }
    /// <summary>
    /// Keeps a sliding 24-hour window. Older arrival times are pruned each time the count is read.
    /// </summary>
    int ArrivalsToday(Settlement s) {
      if (!arrivals.TryGetValue(s.Record.Id, out var hours)) return 0;
      hours.RemoveAll(h => h < Hours - 24);
      return hours.Count;
    }
    void RecordArrival(Settlement s) {
      if (!arrivals.TryGetValue(s.Record.Id, out var hours))
        arrivals[s.Record.Id] = hours = new List<double>();
      hours.Add(Hours);
    }
    /// <summary>
    /// Detaches the leader and optional partner from the origin, clearing settlement, home and job.
    /// Each gets a travel state, only the leader is flagged as leader, and both join the
    /// independents without being added twice.
    /// </summary>
    void StartJourney(Resident leader, Resident partner, Settlement from,
        ArchetypeDef archetype) {
      foreach (var member in partner == null ? new[] { leader } : new[] { leader, partner }) {
        Interrupt(member, "emigrated");
        from.Residents.Remove(member);
        member.Settlement = null;
        member.Record.SettlementId = Guid.Empty;
        member.Record.HomeId = Guid.Empty;
        member.Record.JobId = "";
        member.Record.Travel = new TravelState {
          ArchetypeId = archetype?.Id ?? "",
          FromId = from.Record.Id, Culture = from.Record.Culture, Leader = member == leader
        };
        member.Goal = "travel:" + (archetype?.Id ?? "emigrate");
        TakeProvisions(member, from);
        if (!independents.Contains(member)) independents.Add(member);
        SchedulerDecisionChanged(member);
      }
      JourneysStarted++;
      homesDirty = true;
      Dirty = true;
      Diagnostics?.Invoke($"[GOAP] {leader.Record.Name}" +
          (partner == null ? "" : $" and {partner.Record.Name}") +
          $" left {from.Record.Name} to settle elsewhere" +
          (archetype != null ? $" ({archetype.Id})" : ""));
    }
    /// <summary>
    /// Food already carried is kept as provisions. Other carried goods go back into the origin's
    /// stock before food is taken.
    /// </summary>
    void TakeProvisions(Resident r, Settlement from) {
      // Food already in hand serves as provisions.
      if (r.Record.CarryAmount > 0 && catalog.IsFood(r.Record.CarryKey)) return;
      if (r.Record.CarryAmount > 0 && r.Record.CarryKey.Length > 0)
        StockLedger.Add(from.Record, r.Record.CarryKey, r.Record.CarryAmount, r.Record.CarryQuality);
      r.Record.CarryKey = "";
      r.Record.CarryAmount = 0;
      var item = PickStock(from, "food");
      if (item == null || catalog.Emigration.Provisions <= 0) return;
      // Takes the smallest of the provision allowance, stack size and the origin's stock of the
      // chosen item.
      var take = Math.Min(Math.Min(catalog.Emigration.Provisions,
          catalog.StackSize(item)), StockLedger.Amount(from.Record, item));
      if (take <= 0) return;
      r.Record.CarryQuality = TakeStock(from, item, take);
      r.Record.CarryKey = item;
      r.Record.CarryAmount = take;
    }
    void Settle(Resident r, Settlement to) {
      independents.Remove(r);
      r.Record.Travel = null;
      MoveResident(r, to);
    }
    Resident Partner(Resident r) => residentById.TryGetValue(r.Record.PartnerId, out var p) ? p : null;
    // The bonded partner still wandering, if any — they travel along.
    Resident Follower(Resident leader) {
      var other = Partner(leader);
      return other == null || other.Settlement != null || other.Record.Travel == null ||
          other.Record.Travel.Leader ? null : other;
    }
    string StartTravelTask(Resident r, out IEnumerator<Step> routine) {
      routine = null;
      if (r.Record.Travel == null) return "not_traveling";
      // A resident who already has a settlement drops the leftover travel state instead of
      // travelling.
      if (r.Settlement != null) { r.Record.Travel = null; return "settled"; }
      routine = r.Record.Travel.Leader ? TravelLeaderRoutine(r) : TravelFollowerRoutine(r);
      return "";
    }
    /// <summary>
    /// An archetype's travel definition is used only when its MaxLegs is positive. Otherwise the
    /// emigration default applies.
    /// </summary>
    TravelDef TravelOf(TravelState travel) =>
        travel.ArchetypeId.Length > 0 ? Archetype(travel.ArchetypeId)?.Travel is { MaxLegs: > 0 } t
            ? t : catalog.Emigration.Travel
        : catalog.Emigration.Travel;
    // The travelling leader's journey in bounded legs with checkpoints: at each
    // leg's end they either join the best settlement near the path so far or,
    // past the founding gate, search for a fresh site and found a new one.
    IEnumerator<Step> TravelLeaderRoutine(Resident r) {
      var travel = r.Record.Travel;
      var def = TravelOf(travel);
      var spacing = options.SettlementSpacing;
      var searchRadius = spacing * def.SearchRadius;
      var state = r.Record.SimulationState;
      var progress = state.TravelAction;
      r.Activity = "traveling";
      // The first join attempt passes the start as both segment ends, so it measures plain
      // distance from the starting point.
      if (state.CurrentAction == "travel_prepare") {
        // Start, destination, founding flag and search result live in the stored progress object
        // so they survive a resume.
        progress.Start = r.Record.Position;
        if (TryJoin(r, def, progress.Start, progress.Start, searchRadius, false))
          yield break;
        travel.Legs++;
        progress.Destination = NextLeg(r, travel, spacing * def.LegDistance);
        SetCurrentTaskState(r, r.Task, "travel_moving", state.Goal);
        yield return new CheckpointStep();
      }
      if (state.CurrentAction == "travel_moving") {
        yield return MoveTo(progress.Destination.Value, 5);
        // If the travel state was replaced or the resident settled during the move, this routine
        // is stale and stops.
        if (!ReferenceEquals(r.Record.Travel, travel) || r.Settlement != null) yield break;
        // This join attempt looks along the whole leg, from its start to the current position.
        if (TryJoin(r, def, progress.Start, r.Record.Position, searchRadius, false))
          yield break;
        // Founding is ruled out for children, while another site search is pending, or once the
        // pioneer cap is reached. Otherwise it is a random roll against a chance set by legs
        // walked and MaxLegs.
        progress.Founding = !IsChild(r) && !foundingPending && CanFoundOnJourney() &&
            random.NextDouble() < catalog.Emigration.FoundingChance(travel.Legs,
                def.MaxLegs);
        SetCurrentTaskState(r, r.Task,
            progress.Founding ? "travel_search" : "travel_arrived", state.Goal);
        yield return new CheckpointStep();
      }
      if (state.CurrentAction == "travel_search") {
        if (!progress.SearchCompleted) {
          // Only one site search runs at a time.
          foundingPending = true;
          var owner = r.Task;
          var wait = Await();
          // Gives the search every existing settlement centre together with the spacing, so it can
          // avoid them.
          adapter.FindSettlementSiteNear(r.Record.Position,
              settlements.Select(s => s.Record.Center).ToList(),
              spacing, searchRadius, Marshal<Vec3?>(found => {
                // A superseded or aborted task ignores a late result.
                if (!ReferenceEquals(r.Task, owner) ||
                    !ReferenceEquals(r.Record.SimulationState.TravelAction, progress) ||
                    progress.SearchCompleted || owner.Abort) return;
                foundingPending = false;
                progress.FoundingSite = found;
                progress.SearchCompleted = true;
                wait.Done = true;
                SchedulerReadinessChanged(r);
              }));
          yield return wait;
          // Reaching this point without the callback having marked the wait done counts as a
          // timeout, which clears the pending flag and fails the task.
          if (!wait.Done) {
            foundingPending = false;
            Fail(r, "site_search_timeout");
            yield break;
          }
        }
        SetCurrentTaskState(r, r.Task, "travel_site", state.Goal);
        yield return new CheckpointStep();
      }
      if (state.CurrentAction == "travel_site") {
        // A failed founding, such as a site that is now too close, falls through to
        // "travel_arrived".
        if (progress.FoundingSite.HasValue &&
            FoundOnJourney(r, progress.FoundingSite.Value))
          yield break;
        SetCurrentTaskState(r, r.Task, "travel_arrived", state.Goal);
        yield return new CheckpointStep();
      }
      // Before the final leg, the arrived phase does nothing further here.
      if (state.CurrentAction == "travel_arrived" && travel.Legs >= def.MaxLegs)
        // After the last leg, one final forced attempt to join before giving up.
        EndJourney(r, def);
    }
    // Founding on a journey is capped by the number of pioneer settlements.
    bool CanFoundOnJourney() => options.MaxPioneerSettlements > 0 &&
        PioneerCount() < options.MaxPioneerSettlements;
    /// <summary>
    /// Checks again at founding time because settlements may have appeared since the search. Any
    /// centre closer than spacing minus 0.5 rejects the site.
    /// </summary>
    bool FoundOnJourney(Resident leader, Vec3 site) {
      var travel = leader.Record.Travel;
      if (IsChild(leader) || !CanFoundOnJourney()) return false;
      if (settlements.Any(s => Vec3.Distance(s.Record.Center, site) < options.SettlementSpacing - 0.5))
        return false;
      settlementById.TryGetValue(travel.FromId, out var origin);
      // Prefers the city kind whose worksite matches the origin's, and falls back to the first
      // kind in the catalog.
      var kindPlan = origin != null
          ? catalog.CityKinds.FirstOrDefault(k => string.Equals(k.WorksiteId,
              origin.Record.CityWorksiteId, StringComparison.OrdinalIgnoreCase))
          : null;
      kindPlan ??= catalog.CityKinds.FirstOrDefault();
      if (kindPlan == null) return false;   // no city kind to found
      // The partner still on the road settles along; a child partner does not
      // count toward the founding party.
      var companion = Follower(leader);
      var people = 1 + (companion != null && !IsChild(companion) ? 1 : 0);
      var frontier = travel.ArchetypeId.Length > 0 ? Archetype(travel.ArchetypeId) : null;
      // The journey's own archetype wins. Otherwise one is chosen from the origin's population and
      // the party size.
      frontier ??= ChooseArchetype(origin?.Residents.Count ?? 0, people);
      var successor = settlementById[CreateSettlement(kindPlan, site, origin, frontier,
          true, travel.Culture)];
      Settle(leader, successor);
      if (companion != null) Settle(companion, successor);
      PioneerSettlementsFounded++;
      JourneysFounded++;
      Diagnostics?.Invoke($"[GOAP] {leader.Record.Name}" +
          (companion != null ? $" and {companion.Record.Name}" : "") +
          $" founded {successor.Record.Name} ({(successor.Record.ArchetypeId.Length > 0 ? successor.Record.ArchetypeId : successor.Record.StrategyId)}) after {travel.Legs} legs at {successor.Record.Center}");
      return true;
    }
    /// <summary>
    /// Tries a forced join over twice the usual radius. Failing that, returns home or keeps
    /// travelling, or else gives up and wanders.
    /// </summary>
    void EndJourney(Resident r, TravelDef def) {
      var here = r.Record.Position;
      if (TryJoin(r, def, here, here,
          options.SettlementSpacing * def.SearchRadius * 2, true)) return;
      var travel = r.Record.Travel;
      var companion = Follower(r);
      var people = companion != null ? 2 : 1;
      // Founding stays possible only up to twice MaxLegs. With MaxLegs 4, a leader on leg 8 can no
      // longer found.
      var canFound = CanFoundOnJourney() && travel.Legs < 2 * def.MaxLegs;
      if (settlementById.TryGetValue(travel.FromId, out var origin)) {
        // Returning needs room under the population cap, or no cap at all when it is zero or less.
        var refill = options.PopulationCap <= 0 ||
            origin.Residents.Count + people <= options.PopulationCap;
        // Go home when founding is no longer possible, or when the pressure that
        // drove them out has eased.
        if (refill && (!canFound || EmigrationPressure(origin, people) < catalog.Emigration.Threshold)) {
          Settle(r, origin);
          if (companion != null) Settle(companion, origin);
          Diagnostics?.Invoke($"[GOAP] {r.Record.Name} returned to {origin.Record.Name}");
          return;
        }
      }
      // Returning here leaves the travel state in place, so the journey continues.
      if (canFound) return;   // still able to found: keep travelling
      // Nothing to join and no founding left: disperse and wander on.
      foreach (var m in companion == null ? new[] { r } : new[] { r, companion }) {
        m.Record.Travel = null;
        m.Goal = "wander";
      }
      Dirty = true;
      Diagnostics?.Invoke($"[GOAP] {r.Record.Name} gave up the journey and wanders on");
    }
    // Joins the best-scoring settlement whose centre lies within `radius` of the
    // leg's segment (`force` on the final pass ignores the join threshold),
    // bringing the follower along.
    bool TryJoin(Resident leader, TravelDef def, Vec3 from, Vec3 to, double radius, bool force) {
      var travel = leader.Record.Travel;
      var follower = Follower(leader);
      var party = follower != null ? 2 : 1;
      Settlement best = null;
      var bestScore = double.NegativeInfinity;
      foreach (var site in settlements) {
        if (site.Record.Id == travel.FromId) continue;   // the place just left
        if (SegmentDistance(site.Record.Center, from, to) > radius) continue;
        var distance = Vec3.Distance(site.Record.Center, to);
        // The travel definition ranks destinations; immigration refusals stay
        // separate — a closed site turns the traveller onward, not away.
        var score = def.Score(FreeBeds(site), OpenJobs(site),
            MarketOf(site) != null,
            site.Residents.Count, options.PopulationCap, distance, Math.Max(radius, 1));
        if (!force && score < def.JoinThreshold) continue;
        if (score <= bestScore) continue;
        // Only candidates that would beat the current best are checked for refusal, so the counter
        // counts refused front-runners rather than every closed site.
        if (ImmigrationRefusal(site, travel.Culture, travel.FromId, party) != "")
        { ImmigrationsRefused++; continue; }
        best = site;
        bestScore = score;
      }
      if (best == null) return false;
      // The arrival is counted toward the daily immigration quota before the party settles.
      RecordArrival(best);
      Settle(leader, best);
      if (follower != null) Settle(follower, best);
      JourneysJoined++;
      Diagnostics?.Invoke($"[GOAP] {leader.Record.Name}" +
          (follower != null ? $" and {follower.Record.Name}" : "") +
          $" joined {best.Record.Name} after {travel.Legs} legs (score {bestScore:0.00})");
      return true;
    }
    /// <summary>
    /// Projects p onto segment ab with t clamped to [0,1]. A segment under 1e-9 in squared length
    /// measures from a. With p (5,3,0), a at the origin and b (10,0,0), t is 0.5 and the distance
    /// is 3, while p (12,0,0) clamps to b and gives 2.
    /// </summary>
    static double SegmentDistance(Vec3 p, Vec3 a, Vec3 b) {
      var ab = b - a;
      var len2 = Vec3.Dot(ab, ab);
      var t = len2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, Vec3.Dot(p - a, ab) / len2));
      return Vec3.Distance(p, a + ab * t);
    }
}
}
