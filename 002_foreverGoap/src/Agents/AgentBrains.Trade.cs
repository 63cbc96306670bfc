/*
 * Decides trade for towns and residents. At town level it first gets a market built, then a
 * merchant and a trader assigned from free workers, each only when the economy is enabled and the
 * settlement is large enough. At resident level a merchant attends the completed market, while the
 * one actor counted as trader picks a surplus good to sell and a good to bring back, scores each
 * open, non-hostile market by sale, purchase and supply value minus trip cost, and issues one
 * trade before a cooldown.
 */
using System;
using System.Linq;
using forever.Goap.Protocol;

namespace forever.Goap.Agents
{
    // Everyday trade: a merchant attends the settlement's market; a trader carries surplus stock to
    // the most rewarding market in reach and brings back what is wanted.
    public sealed partial class AgentBrains
    {
        // At most one trade round per this cooldown (sim hours) for each resident.
        public const double TradeCooldownHours = 1.0;
        /// <summary>
        /// Kept in BlockedUntilHours beside option blocks; no issued command maps to it, so Resolve
        /// never clears it early.
        /// </summary>
        const string TradeCooldown = "trade:cooldown";   // a named cooldown, not a command option

        IntentMessage MarketIntent(FactsMessage facts, SettlementEvaluator evaluator, BrainMemory memory)
        {
            var economy = catalog.Economy;
            var settlement = evaluator.Settlement;
            // Markets exist only for settlement scales the economy lists.
            if (!economy.Enabled || !economy.MarketScales.Contains(evaluator.Strategy.SettlementScale, StringComparer.OrdinalIgnoreCase)) return null;
            if (settlement.Residents.Count(r => !r.IsChild) < economy.MarketMinResidents) return null;
            var market = settlement.Buildings.FirstOrDefault(b => string.Equals(b.WorksiteId, economy.MarketWorksiteId, StringComparison.OrdinalIgnoreCase));
            if (market == null)   // no market yet: build one while the builders have room for another site
            {
                // Same cap as other placements: no more open sites than builders, with at least
                // one allowed.
                if (settlement.Buildings.Count(b => !b.Completed) >= Math.Max(1, evaluator.RoleCount("builder"))) return null;
                var site = BuildableWorksite(economy.MarketWorksiteId, evaluator, 3);
                if (site == null || memory.IsBlocked(Option("place_building", site), facts.ElapsedHours)) return null;
                // When the market itself cannot yet be built, the supplying building is placed and
                // named after '>' in the goal.
                return Issue(memory, settlement.Id, "place_building", site, 0, site == economy.MarketWorksiteId ? "economy/market" : "economy/market>" + site);
            }
            // An unfinished market or a merchant already in post ends the town's market work.
            if (!market.Completed || evaluator.RoleCount(economy.MerchantJobId) > 0) return null;
            if (!settlement.Residents.Any(r => r.CanWork && r.JobId.Length == 0) || memory.IsBlocked(Option("assign_job", economy.MerchantJobId), facts.ElapsedHours)) return null;
            return Issue(memory, settlement.Id, "assign_job", economy.MerchantJobId, 0, "economy/merchant");
        }

        IntentMessage TraderIntent(FactsMessage facts, SettlementEvaluator evaluator, BrainMemory memory)
        {
            var economy = catalog.Economy;
            var settlement = evaluator.Settlement;
            // Only one trader role is staffed per settlement.
            if (!economy.Enabled || economy.TraderJobId.Length == 0 || evaluator.RoleCount(economy.TraderJobId) > 0) return null;
            if (settlement.Residents.Count(r => !r.IsChild) < Math.Max(1, economy.TraderMinResidents)) return null;
            // No point sending a trader with nowhere within reach to go.
            if (!facts.Markets.Any(m => m.SettlementId != settlement.Id && !settlement.Hostile.Contains(m.SettlementId)
                && Vec3.Distance(settlement.Center, m.Position) <= economy.MaxTripDistance)) return null;
            if (!settlement.Residents.Any(r => r.CanWork && r.JobId.Length == 0) || memory.IsBlocked(Option("assign_job", economy.TraderJobId), facts.ElapsedHours)) return null;
            return Issue(memory, settlement.Id, "assign_job", economy.TraderJobId, 0, "economy/trader");
        }

        /// <summary>
        /// Merchants attend the market; everyone else goes through the trade selection below, which
        /// only the actor IsTrader picks may use.
        /// </summary>
        IntentMessage MarketWork(FactsMessage facts, ActorFact actor, SettlementFact settlement, BrainMemory memory)
        {
            var economy = catalog.Economy;
            if (!economy.Enabled) return null;
            if (string.Equals(actor.JobId, economy.MerchantJobId, StringComparison.OrdinalIgnoreCase))
            {
                if (!settlement.Buildings.Any(b => b.Completed && string.Equals(b.WorksiteId, economy.MarketWorksiteId, StringComparison.OrdinalIgnoreCase)) || memory.IsBlocked(Option("attend_market", ""), facts.ElapsedHours)) return null;
                return Issue(memory, actor.Id, "attend_market", "", 0, "work/attend_market", actor.StateVersion);
            }
            // Trading needs empty hands, some known market and an expired trade cooldown.
            if (actor.CarryAmount > 0 || facts.Markets.Count == 0 || memory.IsBlocked(TradeCooldown, facts.ElapsedHours)) return null;
            if (!IsTrader(actor, settlement, economy)) return null;

            var evaluator = new SettlementEvaluator(catalog, settlement, facts.ResidentsPerExtraWorker);
            // What leaves and where it is sold.
            var carryKey = "";
            int carrySurplus = 0;
            foreach (var key in evaluator.Strategy.TradeGoods.Keys)
            {
                int stored;
                settlement.Stock.TryGetValue(key, out stored);
                // Picks the trade good with the largest stock above KeepStock; ties keep the
                // earlier key. With KeepStock 10, 25 wood and 18 stone give wood with a surplus of
                // 15.
                if (stored - economy.KeepStock > carrySurplus) { carrySurplus = stored - economy.KeepStock; carryKey = key; }
            }
            // What comes back: food when the settlement is short of its reserve, else the largest
            // open non-food order.
            var buyFood = evaluator.FoodStored < evaluator.FoodReserveTarget;
            // Food orders are left out because buyFood handles food; the rest go largest first,
            // then by key.
            var wanted = settlement.Orders.Where(o => o.Value > 0 && !string.Equals(o.Key, "food", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(o => o.Value).ThenBy(o => o.Key, StringComparer.OrdinalIgnoreCase).ToList();
            if (carryKey.Length == 0 && !buyFood && wanted.Count == 0) return null;

            MarketFact best = null;
            var bestValue = int.MinValue;
            var bestBuy = "";
            var bestSell = "";
            foreach (var market in facts.Markets)
            {
                if (!market.Open || market.SettlementId == settlement.Id || settlement.Hostile.Contains(market.SettlementId)) continue;
                var distance = Vec3.Distance(settlement.Center, market.Position);
                var discount = settlement.Allies.Contains(market.SettlementId) ? 1.0 - economy.AllyTravelDiscount : 1.0;
                // Sell: the surplus at this market's bid, up to its treasury.
                var carry = Math.Min(carrySurplus, economy.MaxCarry);
                // Sale value is the bid times the carried amount, capped by the market's treasury;
                // a bid of 3 for 15 units is 45, cut to 30 if the treasury holds 30.
                var saleValue = carryKey.Length > 0 && market.BuyPrices.TryGetValue(carryKey, out var bid) ? Math.Min(bid * carry, market.Treasury) : 0;
                // Buying food outranks an order.
                var bought = 0;
                if (buyFood)
                {
                    // The cheapest food on sale sets the price; it is 0 when the market sells no
                    // food, so nothing is bought.
                    var foodPrice = market.SellPrices.Where(p => catalog.IsFood(p.Key)).Select(p => p.Value).DefaultIfEmpty(0).Min();
                    // Purchases are limited by coins plus the sale proceeds and by MaxCarry units
                    // at that price.
                    if (foodPrice > 0) bought = Math.Min(actor.Coins + saleValue, foodPrice * economy.MaxCarry);
                }
                var fill = 0;
                var fillKey = bought > 0 ? "food" : "";
                if (fillKey.Length == 0)
                    foreach (var want in wanted)
                        if (market.SellPrices.TryGetValue(want.Key, out var price) && price > 0)
                        {
                            // A wanted good is valued at what can be paid for, up to the order and
                            // MaxCarry, scaled by SupplyValueFactor and rounded down; the first
                            // order with a positive value fills.
                            fill = (int) Math.Floor(Math.Min(actor.Coins + saleValue, price * Math.Min(want.Value, economy.MaxCarry)) * economy.SupplyValueFactor);
                            if (fill > 0) { fillKey = want.Key; break; }
                        }
                var value = saleValue + bought + fill;
                // A market that fails WorthTrip is dropped; the rest are compared on value net of
                // TripCost.
                if (!economy.WorthTrip(value, distance, discount)) continue;
                value -= economy.TripCost(distance, discount);
                // The option names the market, the sold key and the bought key, so a failed trade
                // blocks only that combination.
                var option = market.MarketId.ToString("D") + "|" + (saleValue > 0 ? carryKey : "") + "|" + fillKey;
                // Strict comparison keeps the earlier market on equal value.
                if (value <= bestValue || memory.IsBlocked(Option("trade", option), facts.ElapsedHours)) continue;
                best = market; bestValue = value; bestBuy = saleValue > 0 ? carryKey : ""; bestSell = fillKey;
            }
            if (best == null) return null;
            // The cooldown starts only when a trade is actually issued.
            memory.BlockedUntilHours[TradeCooldown] = facts.ElapsedHours + TradeCooldownHours;
            var target = best.MarketId.ToString("D") + "|" + bestBuy + "|" + bestSell;
            // The amount is the surplus within MaxCarry, never below 1; the goal shows the first
            // eight digits of the market id.
            return Issue(memory, actor.Id, "trade", target, Math.Max(1, Math.Min(carrySurplus, economy.MaxCarry)), "economy/trade>" + best.MarketId.ToString("N").Substring(0, 8), actor.StateVersion);
        }

        static bool IsTrader(ActorFact actor, SettlementFact settlement, EconomyDef economy)
        {
            // The explicitly-assigned trader counts; otherwise the lowest-id eligible adult trades.
            if (economy.TraderJobId.Length > 0 && settlement.Residents.Any(r => string.Equals(r.JobId, economy.TraderJobId, StringComparison.OrdinalIgnoreCase)))
                return string.Equals(actor.JobId, economy.TraderJobId, StringComparison.OrdinalIgnoreCase);
            // Without an assigned trader, the adult non-merchant with the lowest id trades, so
            // only one resident per settlement takes this path.
            var candidate = settlement.Residents.Where(r => !r.IsChild && !string.Equals(r.JobId, economy.MerchantJobId, StringComparison.OrdinalIgnoreCase)).OrderBy(r => r.Id).FirstOrDefault();
            return candidate != null && candidate.Id == actor.Id;
        }
    }
}
