/*
 * Runs several slices of the world simulation: residents following a travelling partner, a daily
 * pass that moves conflict and trade-tie scores between settlements, crafting plans at a player's
 * own worksites or from inventory, and player market trades. Conflict and trade-tie scores are
 * kept in tenths and mirrored on both settlements of a pair. Player trades use a
 * reserve/commit/release protocol keyed by a reservation id held in playerTrades. Reserving a buy,
 * sell or collect already moves stock or coins out of the venue, commit books the other side, and
 * release puts the moved part back. Every change to world records sets Dirty.
 */
using forever.Goap.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace forever.Goap.Agents
{
    public sealed partial class AgentWorld
    {
        /// <summary>
        /// Coroutine resumed from the saved CurrentAction, moving prepare to moving to following.
        /// Each phase saves the next action before its CheckpointStep, so a resumed routine skips
        /// the phases already done. In one pass the moving block runs straight after prepare,
        /// because the action was just updated.
        /// </summary>
        IEnumerator<Step> TravelFollowerRoutine(Resident r)
        {
            var state = r.Record.SimulationState;
            var progress = state.TravelAction;
            Resident partner = Partner(r);
            // With no partner, or a partner that stopped travelling, the follower joins the
            // partner's settlement if it has one. Otherwise its own travel record is promoted to
            // leader.
            if (partner == null || partner.Record.Travel == null)
            {
                if (partner?.Settlement != null)
                    Settle(r, partner.Settlement);
                else if (r.Record.Travel != null)
                {
                    r.Record.Travel.Leader = true;
                    Dirty = true;
                }
                yield break;
            }
            r.Activity = "traveling";
            if (state.CurrentAction == "travel_prepare")
            {
                // The destination is fixed once, 3 units off the partner's position taken at this
                // moment, so later partner moves do not change it.
                progress.Start = r.Record.Position;
                progress.Destination = Offset(partner.Record.Position, 3);
                SetCurrentTaskState(r, r.Task, "travel_moving", state.Goal);
                yield return new CheckpointStep();
            }
            if (state.CurrentAction == "travel_moving")
            {
                yield return MoveTo(progress.Destination.Value, 4.0, false);
                SetCurrentTaskState(r, r.Task, "travel_following", state.Goal);
                yield return new CheckpointStep();
            }
            // Every pass that reaches this point ends with a 10-second travelling work step,
            // including the following phase.
            yield return new WorkStep { Seconds = 10, Activity = "traveling" };
        }

        /// <summary>
        /// Picks the next waypoint on a sphere-like surface centred at the origin. Up is the radial
        /// direction, and Tangent removes the radial part of a vector. The reference axis is
        /// crossed with Y unless up is within about 25 degrees of Y, in which case X is used so the
        /// cross product does not collapse. RandomDirection is a unit tangent at a random angle.
        /// </summary>
        Vec3 NextLeg(Resident r, TravelState travel, double distance)
        {
            Vec3 position = r.Record.Position;
            Vec3 up = position.Normalized();
            Vec3 Tangent(Vec3 v) => v - up * Vec3.Dot(v, up);
            Vec3 reference = Vec3.Cross(up, Math.Abs(up.Y) < 0.9 ? new Vec3(0, 1, 0) : new Vec3(1, 0, 0)).Normalized();
            double angle = random.NextDouble() * Math.PI * 2;
            Vec3 randomDirection = reference * Math.Cos(angle) + Vec3.Cross(up, reference) * Math.Sin(angle);
            Vec3 away = new Vec3(0, 0, 0);
            // After the first leg, the heading is biased away from the origin settlement's centre,
            // with catalog drift scaling the random wobble. On the first leg, or when the origin
            // is unknown, the heading is purely random.
            if (travel.Legs > 1 && settlementById.TryGetValue(travel.FromId, out Settlement origin))
                away = Tangent(position - origin.Record.Center);
            Vec3 direction = away.Length > 0.001
                ? (away.Normalized() + randomDirection * catalog.Emigration.Drift).Normalized()
                : randomDirection;
            // The step is taken along the tangent, then pulled back to the current radius. For
            // example, radius 100 and distance 10 give a point about 5.7 degrees of arc away,
            // roughly 9.97 along the surface, before surface projection.
            Vec3 next = (position + direction * distance).Normalized() * position.Length;
            return adapter.ProjectToSurface(next);
        }

        /// <summary>
        /// Runs at most once per simulated day. Each unordered pair of settlements is visited once
        /// (i &lt; j): its trade tie decays, then its conflict score is recomputed. Pairs with
        /// friendly cultures fall to 0, and allied pairs get zero border pressure.
        /// </summary>
        void UpdateConflicts()
        {
            // On the first call, or if the clock moved backwards, only the baseline is reset and
            // no days are applied.
            if (double.IsNaN(lastConflictHours) || Hours < lastConflictHours)
            {
                lastConflictHours = Hours;
                return;
            }
            // For example, last run at hour 10 and now hour 58 gives 2 days; now hour 30 gives
            // 0.83 days and returns without moving the baseline.
            double days = (Hours - lastConflictHours) / 24.0;
            if (days < 1)
                return;
            lastConflictHours = Hours;
            // Long gaps are capped, so 100 missed days are simulated as 30.
            days = Math.Min(days, 30);
            var society = catalog.Society;
            for (int i = 0; i < settlements.Count; i++)
                for (int j = i + 1; j < settlements.Count; j++)
                {
                    var a = settlements[i];
                    var b = settlements[j];
                    string aKey = a.Record.Id.ToString("N");
                    string bKey = b.Record.Id.ToString("N");
                    bool allied = TradeAllied(a.Record.Id, b.Record.Id);
                    DecayTradeTie(a, b, aKey, bKey, days);
                    // The score is read from a's side only; b's entry is kept as a mirror of it.
                    int stored = a.Record.Conflicts.TryGetValue(bKey, out int value) ? value : 0;
                    int next = 0;
                    if (!society.Friendly(a.Record.Culture, b.Record.Culture))
                    {
                        double border = allied ? 0
                            : society.Overlap(Vec3.Distance(a.Record.Center, b.Record.Center), options.SettlementRadius,
                                a.Residents.Count, b.Residents.Count);
                        // Record values are stored in tenths: 22.4 is kept as 224 and read back as 22.4.
                        next = (int)Math.Round(society.NextConflict(stored / 10.0, border, days) * 10);
                    }
                    // Nothing is written when the score is unchanged and b's mirror already exists
                    // exactly when the score is positive. The alliance is still reported.
                    if (next == stored && b.Record.Conflicts.ContainsKey(aKey) == next > 0)
                    {
                        ReportAlliance(a, b, allied);
                        continue;
                    }
                    // Both sides are written together so the pair stays symmetric; a score of zero
                    // removes both entries.
                    if (next > 0)
                        a.Record.Conflicts[bKey] = b.Record.Conflicts[aKey] = next;
                    else
                    {
                        a.Record.Conflicts.Remove(bKey);
                        b.Record.Conflicts.Remove(aKey);
                    }
                    // Logs only when the score crosses the refusal threshold, in either direction.
                    // With RefuseAbove 5 the threshold is 50 tenths, so 48 to 52 logs but 52 to 60
                    // does not.
                    if (stored < society.Diplomacy.RefuseAbove * 10 != next < society.Diplomacy.RefuseAbove * 10)
                        Diagnostics?.Invoke($"[GOAP] conflict {a.Record.Name} <> {b.Record.Name}: {next / 10.0:0.0}");
                    Dirty = true;
                    ReportAlliance(a, b, allied);
                }
            // Prunes keys that are not GUIDs or name settlements no longer present. The keys are
            // copied first because removing from a dictionary while enumerating its keys throws.
            foreach (var settlement in settlements)
                foreach (var pressure in new[] { settlement.Record.Conflicts, settlement.Record.TradeTies })
                    foreach (string key in pressure.Keys.ToList())
                        if (!Guid.TryParse(key, out Guid id) || !settlementById.ContainsKey(id))
                            pressure.Remove(key);
        }

        /// <summary>
        /// Trade ties are in tenths and decay linearly, with a floor of zero. For example, stored
        /// 35 (3.5), decay 0.2 per day and 2 days give 3.1, stored as 31. If a has no tie, b's
        /// mirror is dropped so the pair stays symmetric.
        /// </summary>
        void DecayTradeTie(Settlement a, Settlement b, string keyA, string keyB, double days)
        {
            if (!a.Record.TradeTies.TryGetValue(keyB, out int stored))
            {
                b.Record.TradeTies.Remove(keyA);
                return;
            }
            int next = (int)Math.Round(Math.Max(0, stored / 10.0 - catalog.Society.Diplomacy.TieDecayPerDay * days) * 10);
            // An unchanged tie, such as a tiny decay that rounds away, leaves Dirty untouched.
            if (next == stored) return;
            if (next > 0) a.Record.TradeTies[keyB] = b.Record.TradeTies[keyA] = next;
            else
            {
                a.Record.TradeTies.Remove(keyB);
                b.Record.TradeTies.Remove(keyA);
            }
            Dirty = true;
        }

        public IEnumerable<RecipeDef> PlayerRecipes(string worksiteId)
        {
            // Worksite kinds are matched ignoring case, and only recipes a player can run alone
            // are kept.
            return catalog.Recipes.Where(r => r.WorksiteKinds.Contains(worksiteId, StringComparer.OrdinalIgnoreCase) && IsPlayerCraftable(r));
        }

        public IEnumerable<RecipeDef> InventoryRecipes() =>
            catalog.Recipes.Where(r => r.InventoryCraftable && IsPlayerCraftable(r));

        public List<CraftRecipe> InventoryCraftRecipes() => InventoryRecipes().Select(r => CraftView(r)).ToList();

        /// <summary>
        /// Snapshots every inventory recipe's view, with cycle time at no production effect,
        /// alongside the full recipe list. PlanPlayerInventoryCraft builds a fresh snapshot on each
        /// call.
        /// </summary>
        public InventoryCraftingCatalog CaptureInventoryCrafting() =>
            new(
                InventoryRecipes().Select(r => (CraftView(r), CycleSeconds(r, ProductionEffect.None))).ToList(),
                catalog.Recipes);

        /// <summary>
        /// A recipe is player-craftable only if it consumes inputs, yields something, needs at most
        /// one participant, and has a cost key for every input and tool. So Sum and PlayerToolKeys
        /// drop nothing for these recipes.
        /// </summary>
        bool IsPlayerCraftable(RecipeDef r) => r.IsConsume && r.Outputs.Count > 0 && r.RequiredParticipants <= 1
            && r.Inputs.All(i => CostKey(i) != null) && PlayerToolSelectors(r).All(t => CostKey(t) != null);
        /// <summary>
        /// Shared and player-only tools are concatenated; repeated keys are merged in
        /// PlayerToolKeys.
        /// </summary>
        static IEnumerable<ResourceSelector> PlayerToolSelectors(RecipeDef r) => r.Tools.Concat(r.PlayerTools);

        // Returns the ordered tool keys and, per key, its interchangeable alternative keys.
        List<string> PlayerToolKeys(RecipeDef recipe, out List<string[]> options)
        {
            var keys = new List<string>();
            options = new List<string[]>();
            foreach (var selector in PlayerToolSelectors(recipe))
            {
                string key = CostKey(selector);
                if (key == null) continue;
                // A repeated key, compared ignoring case, merges its alternatives into the
                // existing slot. For example, (hammer, alt mallet) then (Hammer, alt stone) yield
                // one key, hammer, with options hammer, mallet, stone.
                int index = keys.FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                var names = new[] { key }.Concat(selector.AlternativeKeys);
                if (index < 0)
                {
                    keys.Add(key);
                    options.Add(names.ToArray());
                }
                else options[index] = options[index].Concat(selector.AlternativeKeys).ToArray();
                index = index < 0 ? keys.Count - 1 : index;
                // Alternatives are de-duplicated ignoring case after each selector, so a repeated
                // mallet appears once.
                options[index] = options[index].Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
            return keys;
        }

        public bool PlanPlayerInventoryCraft(string player, string recipeOrOutput, int cycles,
            out PlayerCraftPlan plan, out string error) =>
            CaptureInventoryCrafting().TryPlan(player, recipeOrOutput, cycles, out plan, out error);

        public CraftRecipe CraftView(RecipeDef recipe) => CraftView(recipe, ProductionEffect.None);

        /// <summary>
        /// Inputs are summed for a single cycle, each output gets OutputAmount but at least 1, and
        /// Seconds carries the site's production effect.
        /// </summary>
        public CraftRecipe CraftView(RecipeDef recipe, ProductionEffect effect) =>
            new()
            {
                Id = recipe.Id,
                Inputs = Sum(recipe.Inputs, 1),
                Outputs = recipe.Outputs.ToDictionary(o => o, _ => Math.Max(1, recipe.OutputAmount), StringComparer.OrdinalIgnoreCase),
                Tools = PlayerToolKeys(recipe, out var toolOptions),
                ToolOptions = toolOptions,
                Seconds = (float)CycleSeconds(recipe, effect)
            };

        /// <summary>
        /// Lists each completed site the player owns within reach, with recipes priced at that
        /// site's effect. Sites without recipes are dropped unless includeEmpty is set.
        /// </summary>
        public List<(Guid Id, string WorksiteId, List<CraftRecipe> Recipes)> PlayerCraftSitesNear(
            string player, Vec3 position, double reach, bool includeEmpty = false) =>
            OwnSitesNear(player, position, reach).Select(b =>
            {
                var effect = EffectOf(b);
                return (b.Record.Id, b.Record.WorksiteId,
                    PlayerRecipes(b.Record.WorksiteId).Select(r => CraftView(r, effect)).ToList());
            })
            .Where(x => includeEmpty || x.Item3.Count > 0).ToList();

        /// <summary>
        /// Cycles must lie between 1 and MaxPlayerCraftCycles. Candidate sites are tried nearest
        /// first, and the first site offering a matching recipe decides the result through Fill; no
        /// later site is tried even if Fill fails.
        /// </summary>
        public bool PlanPlayerCraft(string player, Vec3 position, double reach, string recipeOrOutput, int cycles,
            out PlayerCraftPlan plan, out string error, Guid siteId = default)
        {
            plan = new PlayerCraftPlan();
            error = "";
            if (cycles < 1 || cycles > MaxPlayerCraftCycles)
            {
                error = "invalid_amount";
                return false;
            }
            // The default empty siteId means any owned site in reach qualifies.
            var sites = OwnSitesNear(player, position, reach).Where(b => siteId == Guid.Empty || b.Record.Id == siteId).ToList();
            if (sites.Count == 0)
            {
                error = "no_site";
                return false;
            }
            // Exact recipe id before output name so recipes that share an output stay reachable.
            foreach (var site in sites.OrderBy(b => Vec3.Distance(b.Record.Position, position)))
            {
                RecipeDef recipe = PlayerRecipes(site.Record.WorksiteId)
                                       .FirstOrDefault(r => string.Equals(r.Id, recipeOrOutput, StringComparison.OrdinalIgnoreCase))
                                   ?? PlayerRecipes(site.Record.WorksiteId)
                                       .FirstOrDefault(r => r.Outputs.Contains(recipeOrOutput, StringComparer.OrdinalIgnoreCase));
                if (recipe is null) continue;
                plan.SiteId = site.Record.Id;
                plan.WorksiteId = site.Record.WorksiteId;
                plan.SitePosition = site.Record.Position;
                return Fill(plan, recipe, cycles, EffectOf(site), out error);
            }
            error = "unknown_recipe";
            return false;
        }

        /// <summary>
        /// The per-cycle time is at least 2 seconds, then doubled: SecondsPerCycle 1 gives 4 and 5
        /// gives 10. A DurationFactor of 0.5 in the overload then turns 10 into 5.
        /// </summary>
        static double CycleSeconds(RecipeDef recipe) =>
            Math.Max(2, recipe.SecondsPerCycle) * 2;

        /// <summary>The cycle time at a site, scaled by its production effect.</summary>
        internal static double CycleSeconds(RecipeDef recipe, ProductionEffect effect) =>
            CycleSeconds(recipe) * effect.DurationFactor;

        /// <summary>
        /// A blank player name matches nothing. Reach is measured to the building's edge, so radius
        /// 3 and reach 2 accept positions up to 5 from the site centre.
        /// </summary>
        IEnumerable<Building> OwnSitesNear(string player, Vec3 position, double reach) => string.IsNullOrWhiteSpace(player)
            ? Enumerable.Empty<Building>()
            : playerSites.Where(b => b.Record.Completed &&
                string.Equals(b.Record.OwnerPlayer, player, StringComparison.OrdinalIgnoreCase) &&
                Vec3.Distance(b.Record.Position, position) <= b.Radius + reach);

        // Sums each selector's amount times the cycles under its cost key.
        Dictionary<string, int> Sum(IEnumerable<ResourceSelector> selectors, int cycles)
        {
            // Keys differing only in case merge, keeping the first casing seen. For example, wood
            // amount 2 and Wood amount 3 over 4 cycles give wood 20.
            var values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var selector in selectors)
            {
                string key = CostKey(selector);
                if (key == null) continue;
                values[key] = (values.TryGetValue(key, out int old) ? old : 0) + selector.Amount * cycles;
            }
            return values;
        }

        /// <summary>Player trades reserved but not yet committed or released.</summary>
        public int PendingPlayerTrades => playerTrades.Count;

        /// <summary>Markets within a radius, with published stock and quotes, nearest first.</summary>
        public List<MarketSummary> MarketsNear(Vec3 position, double radius)
        {
            var summaries = new List<MarketSummary>();
            foreach (var v in Venues())
            {
                double distance = Vec3.Distance(position, v.Site.Record.Position);
                if (distance > radius) continue;
                var m = new MarketSummary
                {
                    Id = v.Id,
                    BuildingId = v.Site.Record.Id,
                    SettlementName = v.Settlement?.Record.Name ?? "",
                    OwnerPlayer = v.OwnerPlayer,
                    Position = v.Site.Record.Position,
                    Distance = distance,
                    Open = VenueOpen(v),
                    Till = v.Till
                };
                // Published stock is net of the venue's reserve, and entries at or below it are
                // omitted. For example, stock 10 with reserve 4 shows 6, and stock 4 shows
                // nothing.
                foreach (var entry in v.Stock)
                    if (entry.Value - Reserve(v) > 0)
                        m.Stock[entry.Key] = entry.Value - Reserve(v);
                FillPrices(v, m.BuyPrices, m.SellPrices);
                summaries.Add(m);
            }
            return summaries.OrderBy(m => m.Distance).ToList();
        }

        /// <summary>A stable trader id derived from the player's trimmed, lower-cased name.</summary>
        public static Guid PlayerTraderId(string player)
        {
            // The MD5 of the prefixed, trimmed, lower-cased name becomes the 16 Guid bytes. Names
            // differing only in case or surrounding spaces share an id, and null is treated as an
            // empty name. The id is passed to Quote as the trader.
            using var md5 = MD5.Create();
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes("player:" +
                (player ?? "").Trim().ToLowerInvariant())));
        }

        /// <summary>Buy one unit at the quote or best own-market stock (kind Buy), sell the same or store stock
        /// as means (kind Sell / Stock). Nothing changes until the adapter commits; release always restores.</summary>
        public bool ReservePlayerTrade(string player, Vec3 position, PlayerTradeKind kind, string key,
            int amount, int priceLimit, out PlayerTradeReservation reservation, out string error)
        {
            reservation = null;
            error = "";
            if (!Economy.Enabled) { error = "economy_disabled"; return false; }
            if (string.IsNullOrWhiteSpace(player)) { error = "unknown_player"; return false; }
            key = (key ?? "").Trim();
            // A collect with no key or the currency key means emptying the till. Every other
            // request must name a catalog resource other than the currency, and the key takes the
            // catalog's casing.
            bool collectingCoin = kind == PlayerTradeKind.Collect && (key.Length == 0 ||
                string.Equals(key, Economy.CurrencyKey, StringComparison.OrdinalIgnoreCase));
            if (!collectingCoin)
            {
                string item = catalog.Resources.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                if (item is null || string.Equals(item, Economy.CurrencyKey, StringComparison.OrdinalIgnoreCase))
                { error = "unknown_item"; return false; }
                key = item;
            }
            // The amount is clamped into 1..MaxUnitsPerPlayerTrade, so 0 or a negative request
            // reserves one unit.
            amount = Math.Max(1, Math.Min(amount, Economy.MaxUnitsPerPlayerTrade));
            // Picks the nearest venue whose edge is within PlayerReach. Stock and collect consider
            // only venues the player owns. Buy and sell consider any venue, then reject if the
            // nearest one is the player's own.
            var venue = Venues()
                .Where(v => Vec3.Distance(position, v.Site.Record.Position) <= Economy.PlayerReach + v.Site.Radius)
                .Where(v => kind == PlayerTradeKind.Buy || kind == PlayerTradeKind.Sell ||
                    string.Equals(v.OwnerPlayer, player, StringComparison.OrdinalIgnoreCase))
                .OrderBy(v => Vec3.Distance(position, v.Site.Record.Position))
                .FirstOrDefault();
            if (venue is null)
            {
                error = kind == PlayerTradeKind.Stock || kind == PlayerTradeKind.Collect ? "not_owner" : "no_market_in_reach";
                return false;
            }
            bool own = string.Equals(venue.OwnerPlayer, player, StringComparison.OrdinalIgnoreCase);
            if ((kind == PlayerTradeKind.Buy || kind == PlayerTradeKind.Sell) && own)
            { error = "own_market"; return false; }
            if (!VenueOpen(venue)) { error = "market_closed"; return false; }

            var reservationValue = new PlayerTradeReservation
            {
                Id = Guid.NewGuid(),
                MarketId = venue.Id,
                Player = player,
                Kind = kind,
                Key = collectingCoin ? Economy.CurrencyKey : key
            };
            var traderId = PlayerTraderId(player);
            switch (kind)
            {
                case PlayerTradeKind.Buy:
                    // Take stock only while each added unit still quotes inside the player's limit,
                    // so a max-quantity press cannot overpay units that were never confirmed.
                    int qualitySum = 0;
                    // Each unit is quoted separately at the current average quality, because Take
                    // changes the remaining mix. A price limit of 0 or less disables the check.
                    // Taken stock leaves the venue now, and release puts it back.
                    while (reservationValue.Amount < amount &&
                           StockLedger.Amount(venue.Stock, key) > Reserve(venue))
                    {
                        int average = StockLedger.AverageQuality(venue.Stock, venue.Quality, key);
                        int cost = Quote(venue, TradeSide.MarketSells, key, average, traderId);
                        if (priceLimit > 0 && cost > priceLimit)
                        {
                            if (reservationValue.Amount == 0) error = "price_limit";
                            break;
                        }
                        qualitySum += StockLedger.Take(venue.Stock, venue.Quality, key, 1);
                        reservationValue.Coins += cost;
                        reservationValue.Amount++;
                    }
                    if (reservationValue.Amount == 0)
                    {
                        // Price_limit is reported only if the very first unit failed; otherwise
                        // the error is out_of_stock.
                        error = error.Length > 0 ? error : "out_of_stock";
                        return false;
                    }
                    // buyers receive the rounded average quality of the stock they take
                    reservationValue.Quality = (int)Math.Round(qualitySum / (double)reservationValue.Amount, MidpointRounding.AwayFromZero);
                    reservationValue.Give[Economy.CurrencyKey] = reservationValue.Coins;
                    reservationValue.Take[key] = reservationValue.Amount;
                    break;
                case PlayerTradeKind.Sell:
                    // The distinct-key cap applies only to venues without a settlement, and only
                    // when the item would add a new key.
                    if (!venue.Stock.ContainsKey(key) && venue.Settlement is null && venue.Stock.Count >= MaxLedgerKeys)
                    { error = "ledger_full"; return false; }
                    while (reservationValue.Amount < amount)
                    {
                        int cost = Quote(venue, TradeSide.MarketBuys, key, 0, traderId, reservationValue.Amount, -reservationValue.Amount);
                        // For a sell the limit is a floor: reserving stops once the next unit
                        // would pay less than the limit.
                        if (priceLimit > 0 && cost < priceLimit)
                        {
                            if (reservationValue.Amount == 0) error = "price_limit";
                            break;
                        }
                        if (venue.Till < cost)
                        {
                            if (reservationValue.Amount == 0) error = "no_funds";
                            break;
                        }
                        // The till is debited at reservation, so later reservations see the
                        // reduced balance; release refunds it.
                        venue.Till -= cost;
                        reservationValue.Coins += cost;
                        reservationValue.Amount++;
                    }
                    if (reservationValue.Amount == 0) return false;
                    reservationValue.Give[key] = reservationValue.Amount;
                    reservationValue.Take[Economy.CurrencyKey] = reservationValue.Coins;
                    break;
                // Stocking moves nothing now; commit adds the goods to the ledger at quality 0.
                case PlayerTradeKind.Stock:
                    if (!venue.Stock.ContainsKey(key) && venue.Stock.Count >= MaxLedgerKeys)
                    { error = "ledger_full"; return false; }
                    reservationValue.Amount = amount;
                    reservationValue.Give[key] = amount;
                    break;
                case PlayerTradeKind.Collect:
                    // Coin collection takes the whole till regardless of amount. Item collection
                    // takes up to the requested amount of what is held, ignoring the reserve, and
                    // records the quality taken so a release can restore it.
                    if (collectingCoin)
                    {
                        reservationValue.Coins = venue.Till;
                        if (reservationValue.Coins <= 0) { error = "nothing_to_collect"; return false; }
                        venue.Till = 0;
                        reservationValue.Take[Economy.CurrencyKey] = reservationValue.Coins;
                    }
                    else
                    {
                        reservationValue.Amount = Math.Min(amount, StockLedger.Amount(venue.Stock, key));
                        if (reservationValue.Amount <= 0) { error = "nothing_to_collect"; return false; }
                        reservationValue.Quality = StockLedger.Take(venue.Stock, venue.Quality, key, reservationValue.Amount);
                        reservationValue.Take[key] = reservationValue.Amount;
                    }
                    break;
            }
            // The reservation stays pending until commit, release or abandon removes it.
            playerTrades[reservationValue.Id] = reservationValue;
            Dirty = true;
            reservation = reservationValue;
            return true;
        }

        /// <summary>
        /// The reservation is removed before the venue lookup, so a second commit, or one whose
        /// venue vanished, returns false. Buy credits the till and sell adds stock at quality 0 and
        /// reduces the settlement's order. Collect has nothing left to do, since its goods left at
        /// reservation.
        /// </summary>
        public bool CommitPlayerTrade(Guid reservationId)
        {
            if (!playerTrades.TryGetValue(reservationId, out var t)) return false;
            playerTrades.Remove(reservationId);
            var venue = VenueById(t.MarketId);
            if (venue is null) return false;
            switch (t.Kind)
            {
                case PlayerTradeKind.Buy:   venue.Till += t.Coins; break;
                case PlayerTradeKind.Sell:
                    StockLedger.Add(venue.Stock, venue.Quality, t.Key, t.Amount, 0);
                    if (venue.Settlement is not null) ReduceOrder(venue.Settlement, t.Key, t.Amount);
                    break;
                case PlayerTradeKind.Stock: StockLedger.Add(venue.Stock, venue.Quality, t.Key, t.Amount, 0); break;
            }
            // Only buys and sells count as traded units.
            if (t.Kind == PlayerTradeKind.Buy || t.Kind == PlayerTradeKind.Sell) TradedUnits += t.Amount;
            Dirty = true;
            return true;
        }

        /// <summary>
        /// Reverses what reservation moved: bought stock returns at its recorded quality, sell
        /// coins return to the till, and collected coins or items go back. Stock reservations moved
        /// nothing, so they have no case.
        /// </summary>
        public bool ReleasePlayerTrade(Guid reservationId)
        {
            if (!playerTrades.TryGetValue(reservationId, out var t)) return false;
            playerTrades.Remove(reservationId);
            var venue = VenueById(t.MarketId);
            if (venue is null) return false;
            switch (t.Kind)
            {
                case PlayerTradeKind.Buy:   StockLedger.Add(venue.Stock, venue.Quality, t.Key, t.Amount, t.Quality); break; // this exact stock
                case PlayerTradeKind.Sell:  venue.Till += t.Coins; break;
                case PlayerTradeKind.Collect: // coins return to the till, items to the ledger
                    if (string.Equals(t.Key, Economy.CurrencyKey, StringComparison.OrdinalIgnoreCase)) venue.Till += t.Coins;
                    else StockLedger.Add(venue.Stock, venue.Quality, t.Key, t.Amount, t.Quality);
                    break;
            }
            Dirty = true;
            return true;
        }

        /// <summary>
        /// Drops the reservation record only; nothing already moved out of the venue is restored or
        /// credited.
        /// </summary>
        public bool AbandonPlayerTrade(Guid reservationId) => playerTrades.Remove(reservationId);

        /// <summary>
        /// A building counts only if it is a player site holding coins or any positive ledger
        /// entry, or if a pending reservation still points at it.
        /// </summary>
        public bool HoldsPlayerGoods(Guid buildingId)
        {
            if (!buildingById.TryGetValue(buildingId, out Building building)) return false;
            if (!playerSites.Contains(building)) return false;
            if (building.Record.Coins <= 0 && !building.Record.Ledger.Values.Any(v => v > 0))
                return playerTrades.Values.Any(t => t.MarketId == buildingId);
            return true;
        }

        /// <summary>
        /// Reports active when a queue exists or the scheduler has faulted.
        /// </summary>
        public bool ResidentSchedulerActive => residentQueue != null || residentSchedulerFaulted;
        public ResidentSchedulerOptions ResidentSchedulerOptions => residentSchedulerOptions.Clone();
        public ResidentSchedulerMetrics ResidentSchedulerMetrics
        {
            get
            {
                // Returns a copy, with pending count and next due time overwritten from the live
                // queue when there is one.
                var metrics = residentSchedulerMetrics.Clone();
                if (residentQueue != null)
                {
                    var queue = residentQueue.GetMetrics();
                    metrics.Pending = queue.PendingCount;
                    metrics.NextDueHours = queue.NextDueTimeHours;
                }
                return metrics;
            }
        }
    }
}
