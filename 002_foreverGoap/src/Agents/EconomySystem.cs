using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Agents;

/// <summary>Balance tuning for the settlement economy.</summary>
public sealed class EconomyDef
{
    public bool Enabled;                          // nothing trades without explicit config
    public int SettlementTreasury;
    public string CurrencyKey = "Coin";
    public int DefaultPrice = 2;                  // for resources with no base listed
    public Dictionary<string, int> BasePrices = new(StringComparer.OrdinalIgnoreCase);
    public double ReferenceStock = 20;            // the stock one full season should fill
    public double MinScarcity = 0.5;
    public double MaxScarcity = 2.0;
    /// <summary>Price factor by material quality 0..3 (crude..excellent).</summary>
    public List<double> QualityPriceFactors = new(new[] { 1.0 });
    public double Spread = 0.15;                  // buyer pays supply+spread, seller receives supply-spread
    public string MarketWorksiteId = "Marketplace";
    public string MerchantJobId = "merchant";     // role filter for the trader capability
    public double AttendantRadius = 12;
    /// <summary>Settlement archetypes that count as proper markets.</summary>
    public List<string> MarketScales = new() { "", "town" };
    public int MarketMinResidents = 6;
    public double TravelCostPerDistance = 0.02;   // Coin burnt per unit of road to run a trade run
    public int MinProfit = 2;                     // trades below this margin are not worth the trip
    /// <summary>Residents never path further than this.</summary>
    public double MaxTripDistance = 600;
    public int MaxCarry = 10;                     // units a merchant may buy in one outing
    public int KeepStock = 1;                     // a household keeps at least this much at home
    public string TraderJobId = "";               // resident job of travelling merchants (empty = any)
    public int TraderMinResidents = 10;           // trader merchants never come from tiny settlements
    public double AllyTravelDiscount = 0.5;       // multiplier on trip cost toward an ally's market
    public double SupplyValueFactor = 0.8;        // trader purchase discount on a trip's own export
    /// <summary>Worksite (scene node) IDs where players open shops they own.
    /// Empty disables the feature entirely.</summary>
    public List<string> PlayerMarketWorksites = new();
    public double PlayerReach = 8;                // range from which a player may trade at a shop
    public int MaxUnitsPerPlayerTrade = 20;       // per-action clamp, like caravan carry
    public int ResidentStartCoins = 10;           // working-age residents are not broke paupers
    public int CapitalTreasury = 400;

    /// <summary>Price multiplier hook per trade side, resource, trader and
    /// market settlement; defaults to identity.</summary>
    public NegotiationFactor Negotiation = (_,_,_,_)=>1.0;

    /// <summary>
    /// A null key is looked up as empty. Keys match case-insensitively.
    /// </summary>
    public int BasePrice(string resourceKey)
        => BasePrices.TryGetValue(resourceKey ?? "", out var v) ? v : DefaultPrice;
    /// <summary>
    /// Quality is clamped into the list, so with the default { 1.0 } every quality prices at 1.0.
    /// An empty list also gives 1.0.
    /// </summary>
    public double QualityFactor(int quality)
        => QualityPriceFactors.Count == 0 ? 1.0
           : QualityPriceFactors[Math.Max(0, Math.Min(QualityPriceFactors.Count - 1, quality))];
    public double Scarcity(int supply, int demand)
    {
        // Supply below 1 counts as 1. With ReferenceStock 20, demand 10 and supply 5, the ratio is
        // 30 / 5 = 6, which clamps to 2.0.
        double s = (ReferenceStock + Math.Max(0, demand)) / Math.Max(1.0, supply);
        return Math.Max(MinScarcity, Math.Min(MaxScarcity, s));
    }
    /// <summary>
    /// With base 10, scarcity 2, quality 1 and Spread 0.15, Buy gives 17 and the other side gives
    /// 23.
    /// </summary>
    public int Price(TradeSide side, string resourceKey, int quality, int supply, int demand,
        Guid traderId = default, Guid marketSettlementId = default)
    {
        double priced = BasePrice(resourceKey) * Scarcity(supply, demand) * QualityFactor(quality);
        priced *= side == TradeSide.Buy ? 1.0 - Spread : 1.0 + Spread;
        // The negotiation factor is floored at 0.01, so a hook returning zero or a negative value
        // cannot wipe out the price.
        priced *= Math.Max(0.01,
            Negotiation(side, resourceKey, traderId, marketSettlementId));
        // Halves round away from zero, and no price falls below 1 coin.
        return Math.Max(1, (int)Math.Round(priced, MidpointRounding.AwayFromZero));
    }
    /// <summary>Coin cost of running a trade run over <paramref name="distance"/>.</summary>
    public int TravelCost(double distance) => (int)Math.Ceiling(Math.Max(0, distance) * 2.0 * TravelCostPerDistance);
    /// <summary>Whether a round trip of the given road distance is worth the expected gain.</summary>
    public bool WorthTrip(int expectedGain, double distance)
        => WorthTrip(expectedGain, distance, 1.0);
    /// <summary>Trip viability with the trip cost scaled by <paramref name="costFactor"/>.</summary>
    public bool WorthTrip(int expectedGain, double distance, double costFactor)
        => distance <= MaxTripDistance && expectedGain - TripCost(distance, costFactor) >= MinProfit;
    /// <summary>Factor-adjusted coin cost of a trip.</summary>
    public int TripCost(double distance, double costFactor)
        => (int)Math.Ceiling(TravelCost(distance) * Math.Max(0.0, costFactor));
}

/// <summary>Authoritative inventory and bounded provenance ledger for
/// settlements and civic buildings. Every physical addition/removal must flow
/// through this class to keep <c>StockQuality</c> and <c>Ledger</c> equal to
/// present stock, excluding only a value removed by explicit over-credit clamp.</summary>
public static class StockLedger
{
    public static int Amount(SettlementRecord s, string key)
        => Amount(s.Stock, key);
    public static int AverageQuality(SettlementRecord s, string key)
        => AverageQuality(s.Stock, s.StockQuality, key);
    public static void Add(SettlementRecord s, string key, int amount, int quality)
        => Add(s.Stock, s.StockQuality, key, amount, quality);
    public static int Take(SettlementRecord s, string key, int amount)
        => Take(s.Stock, s.StockQuality, key, amount);
    public static void Normalize(SettlementRecord s)
        => Normalize(s.Stock, s.StockQuality);

    public static int Amount(IDictionary<string,int> stock,string key)
        => stock.TryGetValue(key,out int v) ? v : 0;
    /// <summary>
    /// The quality map holds quality times units, not an average. For 3 units at quality 2 and 1 at
    /// quality 3, the total is 9, giving 9 / 4 = 2.25, which rounds to 2. A missing entry reads as
    /// 0.
    /// </summary>
    public static int AverageQuality(
        IDictionary<string,int> stock,IDictionary<string,int> quality,string key)
    {
        int amount=Amount(stock,key);
        return amount<=0||!quality.TryGetValue(key,out int total)
            ? 0 : (int)Math.Round((double)total/amount,MidpointRounding.AwayFromZero);
    }
    public static void Add(IDictionary<string,int> stock,IDictionary<string,int> quality,
        string key,int amount,int level)
    {
        // Zero or negative amounts and empty keys change nothing.
        if(amount<=0||string.IsNullOrEmpty(key))return;
        stock[key] = Amount(stock,key)+amount;
        // Negative quality counts as 0.
        int increment = Math.Max(0,level) * amount;
        // Quality-0 stock creates no entry, so the average for it reads 0.
        if(increment>0 || quality.ContainsKey(key))
            quality[key] = (quality.TryGetValue(key,out int q)?q:0)+increment;
    }
    public static int Take(IDictionary<string,int> stock,IDictionary<string,int> quality,
        string key,int amount)
    {
        // Returns the average quality before the withdrawal, not the count taken. It does so even
        // when nothing is taken.
        int available=Amount(stock,key);
        int actual=Math.Min(Math.Max(0,amount),available);
        int value=AverageQuality(stock,quality,key);
        if(actual<=0)return value;
        int rest=available-actual;
        // Taking everything clears both maps together.
        if(rest<=0){stock.Remove(key);quality.Remove(key);return value;}
        stock[key]=rest;
        if(quality.TryGetValue(key,out int total)){
            // Removes a proportional share of the total. Taking 2 of 4 units from a total of 9
            // withdraws 5 (4.5 rounded) and leaves 4.
            int withdrawn=(int)Math.Round(total*((double)actual/available),
                MidpointRounding.AwayFromZero);
            int remaining=total-withdrawn;
            if(remaining>0)quality[key]=remaining;else quality.Remove(key);
        }
        return value;
    }
    public static void Normalize(IDictionary<string,int> stock,IDictionary<string,int> quality)
    {
        // Snapshots the keys so removing entries does not disturb enumeration of an arbitrary
        // IDictionary.
        foreach(string key in quality.Keys.ToList())
            if(Amount(stock,key)<=0 || quality[key]<=0)quality.Remove(key);
    }
}
